/*
 * Tests the guide's lectern window, its reeve board and two pure layout and checklist functions
 * against the shared plugin world. The window tests build a piece, use it as the local player,
 * click buttons by their label text and then read every Text in the window. The checklist and
 * paging tests call LecternCatalog's static functions with hand-made inputs, so they need no world
 * steps. All four run in the "plugin" collection, so they share one loaded world and one local
 * player with the hauling and mining tests.
 */
using System.Linq;
using Fenvelor.Guide;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Fenvelor.Tests
{
    [Collection("plugin")]
    public sealed class GuideTests
    {
        /// <summary>
        /// Passing true includes inactive children, so labels on hidden tabs are read too. The
        /// result is an array of raw strings that the assertions match exactly.
        /// </summary>
        private static string[] Texts(Component window) => window.GetComponentsInChildren<Text>(true).Select(t => t.text).ToArray();

        [Fact]
        public void LecternOpensTheGuideWithBiomesAndTheChecklist()
        {
            // x = 5900 keeps these pieces apart from the spots the hauling tests (x = 5000) and
            // the mining tests (x = 2000) build on in the same world.
            Vector3 at = new Vector3(5900, 0, 0);
            Player player = Player.m_localPlayer;
            player.transform.position = at + new Vector3(2, 0, 0);
            GameObject lectern = HaulingTests.Build(LecternCatalog.Prefab, at);
            // Use with hold and alt both false is a plain use. It must return true and raise the
            // static Visible flag.
            Assert.True(lectern.GetComponent<SkaldLectern>().Interact(player, false, false));
            Assert.True(LecternWindow.Visible);
            // Single also fails when more than one lectern window exists.
            LecternWindow window = Object.FindObjectsOfType<LecternWindow>().Single();
            Assert.Contains("Meadows", Texts(window));
            HaulingTests.Click(window.gameObject, "Checklist");
            // The checklist tab is read after one simulated second, run as two half-second frames.
            HaulingTests.RunSeconds(1);
            Assert.Contains("Suggested next step", Texts(window));
            // At least one shown line must equal a step's text exactly, so the list is built from
            // LecternCatalog.Steps.
            Assert.Contains(Texts(window), t => LecternCatalog.Steps.Any(s => s.Text == t));
            HaulingTests.Click(window.gameObject, "Close");
            // Two frames run after Close before Visible is checked again.
            StandInWorld.RunFrames(2);
            Assert.False(LecternWindow.Visible);
        }

        [Fact]
        public void BoardListsTheHaulwrightShrineAndPinsItOnTheMap()
        {
            Vector3 at = new Vector3(5900, 0, 60);
            // The Haulwright's shrine stands 4 m north of where the board is built.
            var (post, record) = HaulingTests.Summon(at + new Vector3(0, 0, 4));
            GameObject board = HaulingTests.Build(ReevesBoardRegistration.Prefab, at);
            // The server rediscovers shrines every 10 s.
            HaulingTests.RunSeconds(11);
            // No frames run between Ask and reading Rows, so the directory's answer must already
            // be there.
            WorkerDirectory.Instance.Ask();
            WorkerDirectory.Row row = WorkerDirectory.Instance.Rows.First();
            // The row carries the shrine's exact position, its kind as an int and the single
            // living worker Summon made.
            Assert.Equal(post.transform.position, row.Position);
            Assert.Equal((int)LecternCatalog.Kind.Haulwright, row.Kind);
            Assert.Equal(1, row.Living);

            Assert.True(board.GetComponent<ReevesBoard>().Interact(Player.m_localPlayer, false, false));
            Assert.True(ReevesBoardWindow.Visible);
            // The pin count is taken before Map is clicked, so exactly one new pin is expected
            // afterwards.
            int pins = Minimap.instance.m_pins.Count;
            GameObject window = Object.FindObjectsOfType<ReevesBoardWindow>().Single().gameObject;
            // One frame runs after All workers before Map is clicked. Map both closes the window
            // and adds a pin.
            HaulingTests.Click(window, "All workers");
            StandInWorld.RunFrames(1);
            HaulingTests.Click(window, "Map");
            Assert.False(ReevesBoardWindow.Visible);
            Assert.Equal(pins + 1, Minimap.instance.m_pins.Count);
            Assert.Contains(WorkerDirectory.Instance.Rows, r => r.Position == Minimap.instance.m_pins.Last().m_pos);
        }
    
        [Fact]
        public void ChecklistMarksDoneOutOfOrderAndOnlyOneNext()
        {
            // Only progress is known here. The first step is Done, the second is the one Next, the
            // third is Checking because WorkersKnown is still false, and the fourth is Later.
            var facts = new LecternCatalog.Facts { ProgressKnown = true };
            LecternCatalog.StepState[] states = LecternCatalog.Checklist(facts);
            Assert.Equal(LecternCatalog.StepState.Done, states[0]);
            Assert.Equal(LecternCatalog.StepState.Next, states[1]);
            // Worker steps wait for the directory's answer.
            Assert.Equal(LecternCatalog.StepState.Checking, states[2]);
            Assert.Equal(LecternCatalog.StepState.Later, states[3]);

            facts.WorkersKnown = true;
            facts.Living[(int)LecternCatalog.Kind.Haulwright] = 1;
            facts.Obtained = item => item == "Fenvelor_CommandWand";
            states = LecternCatalog.Checklist(facts);
            // The Haulwright step is found by its icon name rather than a fixed index.
            int haul = System.Array.FindIndex(LecternCatalog.Steps, st => st.Icon == "Fenvelor_HaulerPost");
            Assert.Equal(LecternCatalog.StepState.Done, states[haul]);
            // With the later Haulwright step already done, index 2 is Next, and Single proves that
            // no other step is also Next.
            Assert.Equal(LecternCatalog.StepState.Next, states[2]);
            Assert.Single(states, st => st == LecternCatalog.StepState.Next);
        }

        [Fact]
        public void PagesMoveAWholeFamilyOnAndSplitOnlyAtAColumnTop()
        {
            // The comment's example: two 30 cards use 72 of the left column, so a family of one 20 card starts the right one.
            var runs = LecternCatalog.Pages(new[] { new[] { 30f, 30f }, new[] { 20f } }, 10f, 2f, 5f, 100f);
            Assert.Equal(2, runs.Count);
            // The second run is page 0, right side (1), family 1.
            Assert.Equal((0, 1, 1), (runs[1].Page, runs[1].Side, runs[1].Family));
            // A family too tall for one column spreads over the next columns and pages.
            runs = LecternCatalog.Pages(new[] { new[] { 60f, 60f, 60f } }, 10f, 2f, 5f, 100f);
            // Three 60 cards take the left and right of page 0, then the left of page 1.
            Assert.Equal(new[] { (0, 0), (0, 1), (1, 0) }, runs.Select(r => (r.Page, r.Side)).ToArray());
            // PageText takes a zero-based page and shows it one-based over the total.
            Assert.Equal("1 / 3", LecternCatalog.PageText(0, 3));
        }
    }
}
