// Stand-in for the host platform's live value contracts: it is not rebuilt here. The host loads
// a live value server through IUBIKLiveValueServer and reads its values through these types.
using System;
using UBIK.Kernel;

namespace UBIK.Interface.LiveValues
{
   public enum QualityTypes
   {
      Good
   }

   public interface ILiveValueInformation
   {
      object Value { get; }
      QualityTypes Quality { get; }
      DateTime? ReadTimeStamp { get; }
   }

   public interface ILiveValueServerStatus
   {
      Boolean Running { get; }
      Int32 Connections { get; }
      Int32 DataPoints { get; }
      String[] Errors { get; }
   }

   public interface IUBIKLiveValueServer
   {
      void InitLiveValueServer(UBIKEnvironment environment);
      void Startup();
      void Shutdown();
      ILiveValueServerStatus GetStatus();
      Boolean TryGetLiveValue(Guid dataPointID, out ILiveValueInformation value);
   }
}

namespace UBIK.Service.DTO.V264
{
   using UBIK.Interface.LiveValues;

   public class LiveValueAttribute
   {
      public String Key { get; set; }
      public object Value { get; set; }
   }

   public interface ILiveValueInformationV264 : ILiveValueInformation
   {
      Boolean TryAddAttribute(LiveValueAttribute attribute);
      Boolean TryRemoveAttribute(String key);
      LiveValueAttribute[] Attributes { get; }
   }
}
