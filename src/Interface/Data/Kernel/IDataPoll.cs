using System;
using System.Data;
using System.Data.OleDb;
using System.Linq;

namespace UBIK.Interface.Data.Kernel
{
   /// <summary>
   /// Interface for all kind of one dimensional data (per row)
   /// This interface is independent of uderlying database types and sytes
   /// </summary>
   public interface IDataReadable
   {
      /// <summary>
      /// Reads the specified colum from a given row
      /// </summary>
      /// <typeparam name="T">The expected data type</typeparam>
      /// <param name="colum">The colum.</param>
      /// <param name="row">The row.</param>
      /// <param name="value">The value.</param>
      /// <returns></returns>
      Boolean TryGetValue<T>(int colum, int row, out T value);
      /// <summary>
      /// Reads the specified colum from a given row
      /// </summary>
      /// <typeparam name="T">The expected data type</typeparam>
      /// <param name="colum">The colum.</param>
      /// <param name="row">The row.</param>
      /// <param name="value">The value.</param>
      /// <returns></returns>
      Boolean TryGetValue<T>(String colum, int row, out T value);
   }

   /// <summary>
   /// Interface to handle none dimensional data sets
   /// This interface is independent of uderlying database types and sytes
   /// </summary>
   public interface IDataWriteable
   {
      /// <summary>
      /// Tries to write a value by colum and row
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <param name="colum">The colum.</param>
      /// <param name="row">The row.</param>
      /// <param name="value">The value.</param>
      /// <returns></returns>
      Boolean TrySetValue<T>(int colum, int row, T value);

      /// <summary>
      /// Tries to write a value by colum name and row
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <param name="colum">The colum.</param>
      /// <param name="row">The row.</param>
      /// <param name="value">The value.</param>
      /// <returns></returns>
      Boolean TrySetValue<T>(String colum, int row, T value);
   }


   /// <summary>
   /// Shape of a tabular data set: row and column counts and the column header names.
   /// </summary>
   public interface IDataTable
   {
      Int32 Rows { get; }
      Int32 Columns { get; }
      String[] Headers { get; }
   }

   /// <summary>
   /// Describes one column with both its general DbType and its OleDbType, and whether it is part
   /// of the primary key.
   /// </summary>
   public interface IColumnDescriptor
   {
      String Name { get; }
      string ParameterName { get; }
      DbType Type { get; }
      OleDbType OleDbType { get; }
      Boolean IsPrimary { get; }
   }

   public interface IFileBasedDataSet
   {
      String FileFullPath { get; set; }
   }
}
