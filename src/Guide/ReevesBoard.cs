using Jotunn.Managers;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Guide
{
  internal static class ReevesBoardRegistration
  {
    internal const string Prefab = "Fenvelor_ReevesBoard";
    internal const string Name = "Reeve's board";

    // A dvergr lantern pole; the wooden pole is the fallback when that prefab is missing.
    private const string Model = "piece_dvergr_lantern_pole";
    private const string Fallback = "wood_pole";

    // Registers once vanilla prefabs are available.
    internal static void Start()
    {
      // Unsubscribes first so calling Start twice never leaves two Register handlers on the event.
      Stop();
      PrefabManager.OnVanillaPrefabsAvailable += Register;
    }

    internal static void Stop()
    {
      PrefabManager.OnVanillaPrefabsAvailable -= Register;
    }

    private static void Register()
    {
      // Runs once: the handler removes itself before any work, so a later raise of the event does
      // not build the piece again.
      PrefabManager.OnVanillaPrefabsAvailable -= Register;

      try
      {
        // Falls back to the plain pole when the lantern pole is not in the prefab list.
        string model = PrefabManager.Instance.GetPrefab(Model) ? Model : Fallback;
        var piece = new Jotunn.Entities.CustomPiece(Prefab, model, new Jotunn.Configs.PieceConfig
        {
          Name = Name,
          Description = "Shows which workers need you and where they are. Its lamp glows amber when one does.",
          PieceTable = "Fenvelor_WandPieces",
          Category = "Fenvelor",
          Enabled = true,
          Requirements = new[] {
            new Jotunn.Configs.RequirementConfig("Wood", 8),
            new Jotunn.Configs.RequirementConfig("Resin", 2)
          }
        });

        GameObject go = piece.PiecePrefab;

        // Not a crafting station. The pole's effect areas come off too: the component alone when it
        // sits on the root or shares its object with other components, otherwise its whole object.
        foreach (EffectArea area in go.GetComponentsInChildren<EffectArea>(true))
        {
          // Destroying the whole object is only done when it holds little beyond the area; on the
          // root, or next to other components, only the component goes so the rest survives.
          UnityEngine.Object carrier = area.gameObject == go || area.GetComponents<Component>().Length > 3 ? (UnityEngine.Object)area : area.gameObject;
          UnityEngine.Object.DestroyImmediate(carrier);
        }
        // Cleared after the areas are gone so the piece can be built anywhere, with no station
        // needed nearby.
        go.GetComponent<Piece>().m_craftingStation = null;

        // Dress runs before the ReevesBoard component is added, so Awake later finds only the
        // lights and particles Dress kept.
        Dress(go);
        go.AddComponent<ReevesBoard>();

        // A false return is turned into an exception so it lands in the same error log as any
        // other failure here.
        if (!PieceManager.Instance.AddPiece(piece))
        {
          throw new System.InvalidOperationException("Reeve's board registration failed");
        }

        // The warning is written only after the piece was added, so it never appears for a
        // registration that failed.
        if (model != Model)
        {
          Jotunn.Logger.LogWarning("Fenvelor: " + Model + " not found; Reeve's board stands on a plain pole.");
        }
      }
      catch (System.Exception ex)
      {
        Jotunn.Logger.LogError("Fenvelor Reeve's board registration failed: " + ex);
      }
    }

    // Strips particles and extra lights, keeps the first visible light as the lamp, installs the
    // board's visual, and adds a point lamp when none was kept.
    internal static void Dress(GameObject prefab)
    {
      // The whole particle object goes, not just the component, so no empty emitter objects are
      // left behind.
      foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
      {
        // A nested system is already gone once its parent's object was destroyed.
        if (particles != null)
        {
          UnityEngine.Object.DestroyImmediate(particles.gameObject);
        }
      }

      Light lamp = null;
      foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
      {
        // Only the first light with no inactive object on its path to the root becomes the lamp;
        // every other light is destroyed with its object.
        if (lamp == null && Shown(light.transform, prefab.transform))
        {
          lamp = light;
          // Reparented to the root with its local values kept, so the positioning below is
          // relative to the root.
          lamp.transform.SetParent(prefab.transform, false);
        }
        else
        {
          UnityEngine.Object.DestroyImmediate(light.gameObject);
        }
      }

      // Installed before the lamp is positioned, because the lamp_light marker is looked up under
      // this visual.
      BlenderPieceVisual.Install(prefab, BlenderPieceVisual.ReevesBoard);

      if (lamp == null)
      {
        lamp = new GameObject("Point Light").AddComponent<Light>();
        lamp.transform.SetParent(prefab.transform, false);
        lamp.type = LightType.Point;
        lamp.range = 6f;
        lamp.intensity = 1.5f;
        lamp.shadows = LightShadows.Soft;
      }

      // At the visual's lamp_light marker when there is one, otherwise at LampAt.
      var visual = prefab.transform.Find(BlenderPieceVisual.ReevesBoard.Visual);
      var at = visual != null ? visual.Find("lamp_light") : null;
      // The marker's localPosition is relative to the visual, yet it is copied onto a root child,
      // so this matches only while the visual sits at the root's origin.
      lamp.transform.localPosition = at != null ? at.localPosition : LampAt;
      lamp.transform.localRotation = Quaternion.identity;
      lamp.color = ReevesBoard.Calm;
    }

    // True when no object between t and root is inactive.
    private static bool Shown(Transform t, Transform root)
    {
      for (; t != null && t != root; t = t.parent)
      {
        if (!t.gameObject.activeSelf)
        {
          return false;
        }
      }
      return true;
    }

    internal static readonly Vector3 LampAt = new Vector3(1.1f, 1.8f, 0f);
  }

  internal sealed class ReevesBoard : MonoBehaviour, Hoverable, Interactable
  {
    // Amber while a worker needs the player; blue otherwise.
    internal static readonly Color Alert = new Color(1f, 0.55f, 0.08f);
    internal static readonly Color Calm = new Color(0.45f, 0.65f, 1f);

    internal const float NearMeters = 60f;
    internal const float AskSeconds = 10f;

    internal const string LampMaterial = "Reeve1Lamp";
    internal const float LampGlow = 1.078f;

    /// <summary>
    /// Static, so every board in range shares one timer: with several boards near, the directory is
    /// still asked at most once per AskSeconds.
    /// </summary>
    private static float nextAsk;
    internal ZNetView View;
    Light[] lamps;
    ParticleSystem[] flares;
    Material glass;
    /// <summary>
    /// Null until the first Paint, so that call always applies a colour even when it is the calm
    /// one set in Awake.
    /// </summary>
    bool? shown;

    void Awake()
    {
      View = GetComponent<ZNetView>();
      lamps = GetComponentsInChildren<Light>(true);
      flares = GetComponentsInChildren<ParticleSystem>(true);

      // The lamp glass gets its own material instance so its glow can be tinted.
      foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
      {
        if (renderer.sharedMaterial != null && renderer.sharedMaterial.name == LampMaterial)
        {
          // renderer.material hands back a per-renderer copy; OnDestroy destroys it because Unity
          // does not free it with the object.
          glass = renderer.material;
          break;
        }
      }

      if (glass != null)
      {
        glass.SetColor("_EmissionColor", Calm * LampGlow);
      }
    }

    void OnDestroy()
    {
      if (glass != null)
      {
        Destroy(glass);
      }
    }

    // Within range of the local player, asks the worker directory for need state at most every
    // AskSeconds and repaints the lamp.
    void Update()
    {
      if (View == null || !View.IsValid() || View.m_ghost)
      {
        return;
      }

      Player player = Player.m_localPlayer;
      WorkerDirectory directory = WorkerDirectory.Instance;
      // Compared squared to skip a square root: 60 m becomes 3600.
      if (player == null || directory == null ||
          (player.transform.position - transform.position).sqrMagnitude > NearMeters * NearMeters)
      {
        return;
      }

      if (Time.unscaledTime >= nextAsk)
      {
        nextAsk = Time.unscaledTime + AskSeconds;
        directory.Ask();
      }

      // The lamp stays calm until the directory has answered at least once.
      Paint(directory.Known && directory.Needs > 0);
    }

    private void Paint(bool alert)
    {
      // Skips repainting when the state has not changed, so Update only touches the lights on a
      // change.
      if (shown == alert)
      {
        return;
      }
      shown = alert;

      Color color = alert ? ReevesBoard.Alert : ReevesBoard.Calm;
      foreach (Light light in lamps)
      {
        // Entries are null-checked because cached children may have been destroyed since Awake.
        if (light != null)
        {
          light.color = color;
        }
      }
      foreach (ParticleSystem flare in flares)
      {
        if (flare != null)
        {
          var main = flare.main;
          main.startColor = color;
        }
      }
      if (glass != null)
      {
        glass.SetColor("_EmissionColor", color * ReevesBoard.LampGlow);
      }
    }

    internal static string HoverLine(WorkerDirectory directory)
    {
      if (directory == null || !directory.Known)
      {
        // Empty until the directory has answered, so the hover text shows no need line rather than
        // a wrong one.
        return "";
      }
      return directory.Needs > 0
        ? "<color=orange>" + NeedLine(directory.Needs) + "</color>\n"
        : "Nothing needs you\n";
    }

    internal static string NeedLine(int needs)
    {
      return needs == 1 ? "1 worker needs you" : needs + " workers need you";
    }

    public string GetHoverName()
    {
      return ReevesBoardRegistration.Name;
    }

    public float GetHoverOffset()
    {
      return 1f;
    }

    public string GetHoverText()
    {
      return Localization.instance.Localize(ReevesBoardRegistration.Name + "\n" + HoverLine(WorkerDirectory.Instance) + "[<color=yellow><b>$KEY_Use</b></color>] Read");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
      // Only a press by the local player on a real, placed board opens the window; holding, other
      // players and build ghosts are refused.
      if (hold || user != Player.m_localPlayer || View == null || !View.IsValid() || View.m_ghost)
      {
        return false;
      }
      ReevesBoardWindow.Open(this);
      return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
      return false;
    }
  }
}
