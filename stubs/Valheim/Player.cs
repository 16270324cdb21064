// Stand-in for Valheim (the game, host, not rebuilt): Character and Player, Game and PlayerProfile, Localization, ZInput, Splatform.PlatformUserID.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_id;
        public PlatformUserID(string id) { m_id = id; }
        public override string ToString() => m_id ?? "";
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";

    // Dungeons are placed high above the world, as the game does.
    public static bool InInterior(Vector3 position) => position.y > 3000f;
}

public class Player : Character
{
    public static Player m_localPlayer;
    public long m_playerID = 1;

    private void Awake() => m_localPlayer = this;
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_name;
}

public class PlayerProfile
{
    public string m_filename;
    public string m_playerName;
    public long m_playerID;

    public PlayerProfile(string filename = "player", string playerName = "Player", long playerID = 1)
    {
        m_filename = filename;
        m_playerName = playerName;
        m_playerID = playerID;
    }

    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    private static Game s_instance;
    public static Game instance => s_instance;

    public PlayerProfile m_playerProfile = new();

    private void Awake() => s_instance = this;
    private void OnDestroy() { if (s_instance == this) s_instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

// "$token" words replaced from a table; an unknown one comes back as "[token]", as in the game.
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    public static void Reset() => s_instance = null;

    private static readonly Regex Word = new(@"\$[A-Za-z0-9_]+");
    private readonly Dictionary<string, string> m_translations = new();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    // key without the "$".
    public void AddWord(string key, string value) => m_translations[key.TrimStart('$')] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Word.Replace(text, match => Translate(match.Value.Substring(1)));
    }

    public string Translate(string word) => m_translations.TryGetValue(word, out string text) ? text : "[" + word + "]";
}

public class ZInput
{
    // Screen pixels, origin bottom left (the host sets it).
    public static Vector3 pointerPosition { get; set; }
}
