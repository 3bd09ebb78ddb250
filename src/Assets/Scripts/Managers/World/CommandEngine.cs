/*
 * Registers a handler for packet 32 that reads a command string, logs it with the sender's
 * username, and dispatches it by its first word, answering unrecognised commands with a red chat
 * message.
 */
using BlitzBit;
using Drifture;
using Bratevan;
using Qublock.Data.Managers;
using Qublock.Data.Storage.Structures;
using UnityEngine;

public static class CommandEngine
{
  public static void Setup()
  {
    Network.tcpServer.AddPacket(32, (senderId, bytes) =>
    {
      var rb = new BlitPacket(bytes);
      string input = rb.GetString();

      Logging.Log(PlayerManager.GetUsernameFromId(senderId) + " executed command: " + input);

      ProcessCommand(senderId, input);
    });
  }

  private static void ProcessCommand(int senderId, string input)
  {
    string[] words = new string[] { input };
    // Splitting on single spaces keeps empty entries, so "/time  5" gives "/time", "", "5"; the
    // full array, command included, goes to the handler.
    if (input.Contains(" ")) words = input.Split(' ');

    switch (words[0])
    {
      case "/time": Command.General.Time(senderId, words); break;
      default: GameChat.MessageTo(senderId, "<color=red>Unknown Command!</color>"); break;
    }
  }
}
