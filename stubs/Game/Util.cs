// Stand-in for the game's own types (global namespace), as src/ uses them: static helpers (hashes, prefab names, DLC, file places). Not the game: plain state.
// Host plumbing: DLCMan sets DLCMan.instance in Awake; m_installed lists the DLC a host says are installed.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i + 1 < str.Length) b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public static partial class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return (float)Math.Sqrt(x * x + z * z); }
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (cut >= 0) name = name.Substring(0, cut);
        cut = name.IndexOf(' ');
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static Camera GetMainCamera() => Camera.main;
    public static T[] GetEnabledComponentsInChildren<T>(GameObject root) where T : MonoBehaviour
    {
        var found = new List<T>();
        foreach (T c in root.GetComponentsInChildren<T>(false)) if (c.enabled) found.Add(c);
        return found.ToArray();
    }
    public static Vector3 ReadVector3(BinaryReader reader) { float x = reader.ReadSingle(), y = reader.ReadSingle(); return new Vector3(x, y, reader.ReadSingle()); }
    public static Quaternion ReadQuaternion(BinaryReader reader) { float x = reader.ReadSingle(), y = reader.ReadSingle(), z = reader.ReadSingle(); return new Quaternion(x, y, z, reader.ReadSingle()); }
    /// <summary>
    /// The source is ignored: local, cloud and legacy all give the same save folder under the
    /// current directory, unlike the game, whose save path depends on the source.
    /// </summary>
    public static string GetSaveDataPath(FileHelpers.FileSource source) => Path.Combine(Directory.GetCurrentDirectory(), "save");
}

public partial class DLCMan : MonoBehaviour
{
    public static DLCMan instance;
    public List<string> m_installed = new List<string>();
    private void Awake() { instance = this; }
    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}

public static partial class FileHelpers { public enum FileSource { Local, Cloud, Legacy } }
