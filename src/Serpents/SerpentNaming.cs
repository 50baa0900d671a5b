/*
 * Prompts for a serpent's name through the game's text input and turns the entered text into a
 * rename request. Ask prefills the dialog with the serpent's current custom name; SetText later
 * sends the cleaned, UTF-8 encoded name over the serpent network.
 */
using System.Text;

namespace Fenvelor.Serpents;

// Renaming of a selected serpent: the entered name is sent as a rename request over the
// serpent network.
internal sealed class SerpentNaming : TextReceiver
{
    /// <summary>
    /// The serpent is held by ID, not by its body, so the request can still be built after the
    /// dialog closes.
    /// </summary>
    private readonly ZDOID serpent;
    private readonly string current;
    private SerpentNaming(ZDOID serpent, string current)
    {
        this.serpent = serpent;
        this.current = current;
    }

    internal static void Ask(SerpentBody body)
    {
        if (!body || !body.View || !body.View.IsValid() || !TextInput.instance) return;
        var zdo = body.View.GetZDO();
        TextInput.instance.RequestText(new SerpentNaming(zdo.m_uid, SerpentRecord.CustomName(zdo)),
            "Name this serpent (blank for its short ID)", 20);
    }

    public string GetText() { return current; }
    public void SetText(string text)
    {
        // The record is read again when the text arrives. If it or the network is missing, a
        // message is shown and nothing is sent.
        var state = SerpentRecord.Read(ZDOMan.instance?.GetZDO(serpent));
        if (state == null || !SerpentNetwork.Instance)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "The serpent is out of reach; rename it beside it.");
            return;
        }
        // Each request gets a fresh GUID and the settings revision just read.
        SerpentNetwork.Instance.Request(new SerpentNetwork.Command
        {
            Request = System.Guid.NewGuid(),
            Action = SerpentNetwork.Action.Rename,
            Subject = serpent,
            SettingsRevision = state.SettingsRevision,
            Data = Encoding.UTF8.GetBytes(SerpentFleet.CleanName(text))
        });
    }
}
