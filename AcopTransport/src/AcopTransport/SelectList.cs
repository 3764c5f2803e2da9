/*
 * Builds a name-to-integer map from an enum's values and returns null when T is not an enum.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace AcopTransport
{
   // Convert any enum type into a list ready for
   // WinForms ComboBox.
   public class SelectList
   {
      public static IDictionary<string, int> Of<T>()
      {
         var type = typeof(T);
         if (type.IsEnum)
         {
            var values = Enum.GetValues(type);
            var dict = new Dictionary<string, int>();
            foreach (var value in values)
            {
               // Unboxing to int succeeds only for int-based enums.
               dict.Add(value.ToString(), (int)value);
            }
            return dict;
         }
         return null;
      }
   }
}
