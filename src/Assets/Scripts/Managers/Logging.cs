/*
 * Writes time-stamped console lines; the tagged overload puts a bracketed tag first.
 */
using System;

public static class Logging
{
  public static void Log(string message)
  {
    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + message);
  }

  public static void Log(string tag, string message)
  {
    Log("[" + tag + "] " + message);
  }
}
