// Stand-in for the game's network, player and text classes (global namespace): ZNet's clock,
// ZNetView and its ZDO (one local peer: RPCs run in this process), wards, the player's messages
// and Localization. The game's server can't be had; this is the local side the plug-in talks to.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_dedicated;
    /// <summary>The network time in seconds; the host advances it.</summary>
    public double m_netTime;

    private void Awake() { instance = this; }

    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsDedicated() { return m_dedicated; }

    public double GetTimeSeconds() { return m_netTime; }
}

/// <summary>A networked object's synced values.</summary>
public class ZDO
{
    /// <summary>The peer id of this process.</summary>
    public const long LocalPeer = 1;

    public long m_owner;
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>(StringComparer.Ordinal);
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>(StringComparer.Ordinal);

    public void Set(string name, int value) { m_ints[name] = value; }
    public void Set(string name, float value) { m_floats[name] = value; }
    public int GetInt(string name, int defaultValue = 0) { return m_ints.TryGetValue(name, out int value) ? value : defaultValue; }
    public float GetFloat(string name, float defaultValue = 0f) { return m_floats.TryGetValue(name, out float value) ? value : defaultValue; }
}

/// <summary>Awake makes a ZDO owned by the local peer; an RPC runs its handler in this process.</summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_handlers = new Dictionary<string, Delegate>(StringComparer.Ordinal);

    private void Awake() { m_zdo = new ZDO { m_owner = ZDO.LocalPeer }; }

    private void OnDestroy() { m_zdo = null; }

    public void Register(string name, Action<long> handler) { m_handlers[name] = handler; }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!m_handlers.TryGetValue(method, out Delegate handler)) return;
        object[] arguments = new object[parameters.Length + 1];
        arguments[0] = ZDO.LocalPeer;
        parameters.CopyTo(arguments, 1);
        handler.DynamicInvoke(arguments);
    }

    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    public bool IsOwner() { return m_zdo != null && m_zdo.m_owner == ZDO.LocalPeer; }
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.m_owner = ZDO.LocalPeer; }
}

/// <summary>A ward: inside its radius, only a permitted player has access.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> AllAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public bool m_localPlayerPermitted;

    private void Awake() { AllAreas.Add(this); }

    private void OnDestroy() { AllAreas.Remove(this); }

    /// <summary>False only inside a ward that does not permit the local player.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in AllAreas)
            if (area && !area.m_localPlayerPermitted && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius) return false;
        return true;
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Humanoid : MonoBehaviour
{
}

public class Player : Humanoid
{
    /// <summary>Shows a message on the player's screen; here, printed.</summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine("[" + type + "] " + msg);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

/// <summary>The game's words for the selected language; Localize replaces $key tokens.</summary>
public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>(StringComparer.Ordinal);

    public static Localization instance { get { return s_instance ?? (s_instance = new Localization()); } }

    public string SelectedLanguage { get; private set; } = "English";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        SelectedLanguage = language;
        m_words.Clear();
    }

    public void AddWord(string key, string text) { m_words[key] = text; }

    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", match => m_words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }
}
