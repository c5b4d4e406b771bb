/*
 * Maps flat key-value import parameters onto staged proxies of one class. EquipmentRecord splits
 * the parameters into the tag and the remaining fields. EquipmentImportProcessor supplies the
 * class UIDs, the key column and the per-record steps that its ImportProcessor base calls.
 * ApiKeyValidator answers requests for the ApiKey authentication type by checking one header.
 */
using System;
using System.Collections.Generic;
using System.Net;
using UBIK.Interface.Data.ImportService;
using UBIK.Interface.Data.ImportService.Authentication;
using UBIK.Kernel;

namespace Example
{
   /// <summary>
   /// One equipment record: its tag is the key, every other parameter is a field for the proxy.
   /// </summary>
   public class EquipmentRecord : ImportObject
   {
      public const String TagKey = "Tag";

      public EquipmentRecord(DataImportParameters data) : base(data)
      {
         // A missing tag or a non-string value leaves Tag null, which Validate later refuses.
         this.Tag = data[TagKey] as String;

         foreach (DataImportParameter parameter in data.ImportParameters)
         {
            // With a repeated key, each pass stores the indexer's value, which the tests show is
            // the first: Name=Pump, Name=Valve gives Fields["Name"] = "Pump".
            if (parameter.Key != TagKey)
               this.Fields[parameter.Key] = data[parameter.Key];
         }
      }

      public String Tag { get; private set; }

      public Dictionary<String, object> Fields { get; } = new Dictionary<String, object>();
   }

   public class EquipmentImportProcessor : ImportProcessor<EquipmentRecord>
   {
      public static readonly Guid ProxyClassUid = new Guid("6f1c2a4e-0b7d-4c1e-9a53-2d8e1f0a7b01");

      public static readonly Guid InterfaceClassUid = new Guid("6f1c2a4e-0b7d-4c1e-9a53-2d8e1f0a7b02");

      public EquipmentImportProcessor(UBIKEnvironment environment) : base(environment)
      {
         // Records that arrive within this time of a background batch go into one more batch.
         this.ImportCooldown = 200;
      }

      /// <summary>
      /// Program.CreateImportClasses lists the column ERP_Tag, which is this prefix before
      /// PrimaryKeyKey, and the tests expect the tag in that column.
      /// </summary>
      public override String ProxyPrefix { get { return "ERP_"; } }

      public override Guid ProxyGuid { get { return ProxyClassUid; } }

      public override Guid InterfaceAdminGuid { get { return InterfaceClassUid; } }

      public override String PrimaryKeyKey { get { return EquipmentRecord.TagKey; } }

      public int PostProcessRuns { get; private set; }

      protected override String PrimaryKeyValue(EquipmentRecord importObject)
      {
         return importObject.Tag;
      }

      protected override Boolean Validate(EquipmentRecord importObject)
      {
         return !String.IsNullOrEmpty(importObject.Tag);
      }

      protected override Boolean WriteToProxy(EquipmentRecord importObject, Proxy proxy)
      {
         foreach (KeyValuePair<String, object> field in importObject.Fields)
         {
            // Stops at the first field that the proxy class does not list as a column. A record
            // with Volume therefore fails, and the tests expect an Error status with no proxy
            // saved.
            if (!proxy.TrySetImportValue(field.Key, field.Value))
               return false;
         }
         return true;
      }

      protected override bool PostProcess()
      {
         // Counted so that Program and the tests can tell how many times it has run.
         this.PostProcessRuns++;
         return true;
      }
   }

   /// <summary>
   /// Accepts a request that carries the API key header; a refused request gets a challenge header.
   /// </summary>
   public class ApiKeyValidator : AuthenticationValidator
   {
      public const String AuthenticationType = "ApiKey";

      public const String HeaderName = "X-Api-Key";

      public const String ExpectedKey = "example-key";

      public ApiKeyValidator(UBIKEnvironment environment) : base(environment)
      {
      }

      public override String[] SupportedTypes { get { return new[] { AuthenticationType }; } }

      public override bool Validate(WebHeaderCollection inHeaders, WebHeaderCollection outHeaders)
      {
         // A request without the header reads null here and is refused.
         if (inHeaders[HeaderName] == ExpectedKey)
            return true;

         // Only a refusal writes the challenge, so a reused response keeps it from an earlier
         // refusal.
         outHeaders["WWW-Authenticate"] = AuthenticationType;
         return false;
      }
   }
}
