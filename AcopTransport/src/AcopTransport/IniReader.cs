/*
 * Parses an INI file once, in the constructor, into a case-insensitive map of sections, each a
 * case-insensitive map of keys to values. The lookup methods only read that map. Keys before any
 * section header go into the section named by the empty string, which GetSections leaves out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace AcopTransport
{
   internal class IniReader
   {
      private Dictionary<string, Dictionary<string, string>> ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.InvariantCultureIgnoreCase);

      public IniReader(String file)
      {
         if (!File.Exists(file))
         {
            throw new Exception("ini file " + file + " not found!");
         }
         String text = File.ReadAllText(file);
         // Splitting on "\n" leaves a trailing "\r", which Trim then removes. Blank and
         // whitespace-only lines are dropped.
         String[] lines = text.Split(new[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).Where(t => !String.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).ToArray();

         Dictionary<string, string> currentSection = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
         ini[""] = currentSection;
         foreach (String line in lines)
         {
            if (line.StartsWith(";"))
               continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
               currentSection = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
               // A repeated section name replaces the earlier dictionary, so its keys are lost.
               ini[line.Substring(1, line.LastIndexOf("]") - 1)] = currentSection;

            }
            else
            {
               // Splits at the first '=', so "a=b=c" gives key "a" and value "b=c". Text around
               // '=' is not trimmed, and a repeated key keeps its last value.
               var idx = line.IndexOf("=");
               if (idx == -1)
                  currentSection[line] = "";
               else
                  currentSection[line.Substring(0, idx)] = line.Substring(idx + 1);
            }
         }
      }

      public String GetValue(String key)
      {
         return GetValue(key, "", "");
      }

      public String GetValue(String key, String section)
      {
         return GetValue(key, section, "");
      }

      public String GetValue(String key, String section, String Default)
      {
         if (!ini.ContainsKey(section)) return Default;
         if (!ini[section].ContainsKey(key)) return Default;
         return ini[section][key];
      }

      public String[] GetKeys(String section)
      {
         if (!ini.ContainsKey(section)) return new String[] { };
         return ini[section].Keys.ToArray();
      }

      public String[] GetSections()
      {
         return ini.Keys.Where(t => t != "").ToArray();
      }
   }
}
