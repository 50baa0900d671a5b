/*
 * A settings-panel button that shows a shrine's Work switch and asks HaulerNetwork to flip it. Add
 * creates the button and wires every field, so the component only works when made through Add.
 * Every 0.2 s, Refresh re-reads the switch revision from the post's ZDO and restyles the label and
 * image. A click sends the revision it last showed along with the opposite state, so a request
 * made against an outdated display can be turned down. The button then stays non-interactive for
 * half a second.
 */
namespace Fenvelor.Farming;

using Fenvelor.Hauling;
using UnityEngine;
using UnityEngine.UI;

// The Work switch in a shrine's settings panel.
internal sealed class PostWorkButton : MonoBehaviour {
    private static readonly Color OffImage = new Color(0.55f, 0.55f, 0.55f);
    private static readonly Color OffLabel = new Color(0.60f, 0.60f, 0.60f);

    private ZNetView post;
    private Button button;
    private Text label;
    private Image image;
    private Color labelColor;
    // The switch revision currently shown; -1 when unavailable.
    private long shown = -1;
    private float next;
    private float sentAt = -10f;

    internal static void Add(Transform parent, ZNetView post, float y) {
        GameObject obj = FarmUI.Instance.CreateButton("Work", parent,
            new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, y), 290f, 32f);
        PostWorkButton work = obj.AddComponent<PostWorkButton>();
        work.post = post;
        work.button = obj.GetComponent<Button>();
        work.label = obj.GetComponentInChildren<Text>();
        work.image = obj.GetComponent<Image>();
        work.labelColor = work.label.color;
        work.button.onClick.AddListener(work.Click);
        work.Refresh();
    }

    /// <summary>
    /// Off tints the image grey and multiplies the label colour by grey, so the dimmed text keeps
    /// the panel's hue.
    /// </summary>
    internal static void Style(Button button, Text label, Color labelColor, bool on) {
        label.text = on ? "Work: On" : "Work: Off";
        Image image = button ? button.GetComponent<Image>() : null;
        if (image) image.color = on ? Color.white : OffImage;
        label.color = on ? labelColor : labelColor * OffLabel;
    }

    private void Update() {
        if (Time.unscaledTime >= next) Refresh();
    }

    private void Refresh() {
        next = Time.unscaledTime + 0.2f;
        // A destroyed or invalid view gives -1, which shows the button as unavailable and disables
        // it.
        shown = post && post.IsValid() ? PostWork.Revision(post.GetZDO()) : -1L;
        if (shown < 0) {
            label.text = "Work unavailable";
            if (image) image.color = Color.white;
            label.color = labelColor;
        } else {
            Style(button, label, labelColor, PostWork.IsEnabled(shown));
        }
        // Briefly disabled after a click, so the same revision is not sent twice.
        button.interactable = shown >= 0 && HaulerNetwork.Instance
            && Time.unscaledTime - sentAt >= 0.5f;
    }

    private void Click() {
        // Without a known revision or a network instance there is nothing meaningful to send.
        if (!post || !post.IsValid() || shown < 0 || !HaulerNetwork.Instance) return;
        sentAt = Time.unscaledTime;
        HaulerNetwork.Instance.Request(new HaulerNetwork.Command {
            Action = HaulerNetwork.Action.WorkSwitch,
            Subject = post.GetZDO().m_uid,
            Revision = shown,
            Source = !PostWork.IsEnabled(shown)
        });
        Refresh();
    }
}
