using CompatPatches;
using System.Collections.Generic;

namespace PortablePals
{
   /// <summary>
   /// Entry points for other mods.
   /// </summary>
   public static class API
   {/*
    * These methods are "safe" in the sense they don't force the mod to update if I need to make changes
    * These are also the only methods that people should have to worry about in 99.9% of cases
    */
      public static void AddZDOToSavedValues(string zdoKey)
      {
         // Keys are only added once, so repeated registration does not save a value twice.
         if (!SaveZDO_API.ModCompatZDOs.Contains(zdoKey))
         {
            SaveZDO_API.ModCompatZDOs.Add(zdoKey);
         }
      }

      public static void SaveDataToPalStone(Character character, Dictionary<string, string> customData)
      {
         SaveZDO_API.AddZDOsToCustomData(character, customData);
      }

      /// <summary>
      /// Empty hook; it currently does nothing.
      /// </summary>
      public static void ReleaseCreature_PreAwake(Character character, Dictionary<string, string> customData)
      {
      }

      public static void ReleaseCreature_PostAwake(Character character, Dictionary<string, string> customData)
      {
      }


      public static void AddOrUpdateCustomData(Dictionary<string, string> customData, string key, string newValue)
      {
         Utils2.addOrUpdateCustomData(customData, key, newValue);
      }

      public static bool CanCapture(Character character, Player player)
      {
         return BetterRiding.CanCapture(character, player);
      }
   }



}
