/*
 * Holds display metadata for a remote property: axis limits, X shift and scale, unit strings,
 * array and graph type codes, description, data type, capacity and a stale flag. The constructor
 * turns null text inputs into empty strings and cuts each at its first NUL character, then derives
 * GraphType from the widths of the Y and X ranges. The getters and setters after it copy values
 * straight through, except SetCapacity, which ignores non-positive input.
 */
using System;

namespace AcopTransport
{
   /// <summary>
   /// This class contains the display settings of a remote property.
   /// For example, scaling information, units, array type, and description.
   /// </summary>
   public class DisplaySettings
   {
      /// <summary>
      /// EMPTY is explicitly 0, so it is also the value of the dataType field until SetDataType is
      /// called.
      /// </summary>
      public enum DataType
      {
         EMPTY = 0,
         NUMBER,
         STRING,
         STRUCTURE,
         COMPOUND,
         IMAGE
      }
      /// <summary>
      /// Starts true, so a new instance reports stale until SettingsStale(false) is called.
      /// </summary>
      private bool settingsStale = true;
      private DataType dataType;

      private int capacity;
      private Double YMin;
      private Double YMax;
      private Double XMin;
      private Double XMax;
      private Double XShift;
      /// <summary>
      /// Defaults to 1.0 while XShift defaults to 0.0; the constructor sets neither.
      /// </summary>
      private Double XScale = 1.0;
      private string YUnits;
      private string XUnits;
      private int ArrayType;
      private int GraphType;
      private string Description;

      // Constructor _______________________________________________________________________

      public DisplaySettings(double ymin, double ymax, double xmin, double xmax, string yunits, string xunits, int arraytype, string description)
      {
         YMin = ymin;
         YMax = ymax;
         XMin = xmin;
         XMax = xmax;
         if (yunits == null)
         {
            yunits = "";
         }
         // Keeps only the text before the first NUL, e.g. "mA\0\0" becomes "mA". With no NUL,
         // IndexOf returns -1 and the whole string is kept.
         int firstZero = yunits.IndexOf('\0');
         if (firstZero < 0) firstZero = yunits.Length;
         YUnits = new string(yunits.ToCharArray(), 0, firstZero);
         if (xunits == null)
         {
            xunits = "";
         }
         firstZero = xunits.IndexOf('\0');
         if (firstZero < 0) firstZero = xunits.Length;
         XUnits = new string(xunits.ToCharArray(), 0, firstZero);
         if (description == null)
         {
            description = "";
         }
         firstZero = description.IndexOf('\0');
         if (firstZero < 0) firstZero = description.Length;
         Description = new string(description.ToCharArray(), 0, firstZero);
         ArrayType = arraytype;

         // A range counts as wide only when max minus min exceeds 100000, so exactly 100000 is not
         // wide, and an inverted range is never wide.
         bool y = (ymax - ymin) > 100000;
         bool x = (xmax - xmin) > 100000;

         // Codes are 0 for neither range wide, 1 for only Y, 2 for only X and 3 for both. For
         // example, ymin 0, ymax 200000, xmin 0, xmax 10 gives 1.
         if (!y && !x)
         {
            GraphType = 0;
         }
         else if (y && !x)
         {
            GraphType = 1;
         }
         else if (!y && x)
         {
            GraphType = 2;
         }
         else
         {
            GraphType = 3;
         }
      }
      public void SettingsStale(bool value)
      {
         settingsStale = value;
      }
      public bool SettingsStale()
      {
         return settingsStale;
      }
      public DataType GetDataType()
      {
         return dataType;
      }
      public void SetDataType(DataType value)
      {
         dataType = value;
      }
      public int GetCapacity()
      {
         return capacity;
      }
      public void SetCapacity(int value)
      {
         // Zero or negative values keep the previous capacity.
         if (value > 0)
         {
            capacity = value;
         }
      }

      public double GetYMinimum()
      {
         return YMin;
      }
      /// <summary>
      /// Changing a limit after construction does not recompute GraphType.
      /// </summary>
      public void SetYMinimum(double value)
      {
         YMin = value;
      }
      public double GetYMaximum()
      {
         return YMax;
      }
      public void SetYMaximum(double value)
      {
         YMax = value;
      }
      public double GetXMinimum()
      {
         return XMin;
      }
      public void SetXMinimum(double value)
      {
         XMin = value;
      }
      public double GetXMaximum()
      {
         return XMax;
      }
      public void SetXMaximum(double value)
      {
         XMax = value;
      }
      public double GetXShift()
      {
         return XShift;
      }
      public void SetXShift(double value)
      {
         XShift = value;
      }
      public double GetXScale()
      {
         return XScale;
      }
      public void SetXScale(double value)
      {
         XScale = value;
      }
      public string GetYUnits()
      {
         return YUnits;
      }
      /// <summary>
      /// Unlike the constructor, the string setters store values as given, without null replacement
      /// or NUL trimming.
      /// </summary>
      public void SetYUnits(string value)
      {
         YUnits = value;
      }
      public string GetXUnits()
      {
         return XUnits;
      }
      public void SetXUnits(string value)
      {
         XUnits = value;
      }
      public int GetArrayType()
      {
         return ArrayType;
      }
      public void SetArrayType(int value)
      {
         ArrayType = value;
      }
      public int GetGraphType()
      {
         return GraphType;
      }
      public void SetGraphType(int value)
      {
         GraphType = value;
      }
      public string GetDescription()
      {
         return Description;
      }
      public void SetDescription(string value)
      {
         Description = value;
      }
   }
}
