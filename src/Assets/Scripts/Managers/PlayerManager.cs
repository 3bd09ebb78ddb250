/*
 * Maps logged-in client ids to usernames under a lock, with lookup by id and by name.
 */
using System.Collections.Generic;

/// <summary>
/// the logged-in players: client id and username
/// </summary>
public static class PlayerManager
{
  private static Dictionary<int, string> players = new Dictionary<int, string>();

  public static void Login(int clientId, string username)
  {
    // A repeat login for the same id overwrites its name.
    lock (players) players[clientId] = username;
  }

  public static void Forget(int clientId)
  {
    lock (players) players.Remove(clientId);
  }

  public static string GetUsernameFromId(int clientId)
  {
    // Unknown ids return null.
    lock (players) return players.GetValueOrDefault(clientId);
  }

  public static int GetIdFromUsername(string username)
  {
    lock (players)
    {
      // Linear scan; -1 when no player has that name, the first match if names repeat.
      foreach (var player in players)
      {
        if (player.Value == username) return player.Key;
      }
      return -1;
    }
  }
}
