/*
 * Chat command replying to the sender with the server's local clock time.
 */
using System;

public static class Command
{
  public static class General
  {
    public static void Time(int senderId, string[] words)
    {
      GameChat.MessageTo(senderId, "Time: " + DateTime.Now.ToString("HH:mm:ss"));
    }
  }
}
