using UnityEngine;

namespace Fenvelor.Mining
{
    /// <summary>
    /// Hides an Orebringer's model while it digs inside the Orebringer mine and shows it again
    /// once it comes out. The state is read every 0.2 s, as MiningCastingVisual does.
    /// </summary>
    internal sealed class MiningMineVeil : MonoBehaviour
    {
        private MiningSpirit spirit; private Transform model; private float nextRead; private bool veiled;
        private void Awake() { spirit = GetComponent<MiningSpirit>(); }
        private void Start() { model = transform.Find(MiningSpiritVisual.ModelName); }
        internal static bool Inside(MiningState state)
        {
            return state != null && state.Current != null && state.Phase == MiningState.Step.Dig && MiningPit.Is(state.Current.Section);
        }
        private void Update()
        {
            if (Time.unscaledTime < nextRead) return;
            nextRead = Time.unscaledTime + .2f;
            bool inside = spirit && Inside(spirit.State);
            if (inside == veiled || !model) return;
            veiled = inside; model.gameObject.SetActive(!inside);
        }
        private void OnDisable() { veiled = false; if (model) model.gameObject.SetActive(true); }
    }
}
