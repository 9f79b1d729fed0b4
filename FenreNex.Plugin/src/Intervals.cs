/*
 * Enum ordinals double as list indexes: Preferences fills each display list in member order, so
 * value i is shown as item i. Reordering members would mislabel stored settings.
 */
namespace FenreNex.Plugin
{
   public enum ScanInterval
   {
      onReceive = 0,
      onRead = 1,
      onceHour = 2,
      every4Hour = 3,
      every8Hour = 4,
      everyWeek = 5,
   }

   public enum SendToServerInterval
   {
      immediate,
      onceHour,
      every4Hour,
      every8Hour,
      everyTwoDays,
      everyWeek,
      atExit,
   }

   public enum FromServerInterval
   {
      every15minutes,
      every30minutes,
      onceHour,
      every4Hour,
      every8Hour,
      everyTwoDays,
      everyWeek,
      atExit,
   }

   public enum FacebookInterval
   {
      onCreateContact,
      onceHour,
      everyWeek
   }
}
