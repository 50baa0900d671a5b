/*
 * Draws a tinted outline around the serpent or serpent depot that the local player's wand targets.
 * LateUpdate checks the target every 0.1 s. When the target changes it rebuilds the materials and
 * renderer list through Build, and it keeps one command buffer on the current game camera that is
 * redrawn every frame. Hide is the single teardown path: it detaches the buffer, destroys both
 * materials and forgets the subject.
 */
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;
using UnityEngine.Rendering;

namespace Fenvelor.Serpents
{
    // Frame-type highlight for the wand's selected serpent or depot.
    internal sealed class SerpentHover : MonoBehaviour
    {
        private static readonly Color Tint = new Color(0.35f, 0.82f, 1f, 0.9f);
        private readonly List<Renderer> subjects = new List<Renderer>();
        private Transform subject;
        private Camera camera;
        private CommandBuffer commands;
        private Material mask, outline;
        private float next;

        private void LateUpdate()
        {
            if (Jotunn.Managers.GUIManager.IsHeadless()) return;
            Player player = Player.m_localPlayer;
            if (!player || player.IsDead() || !FarmCommandWand.IsWand(player.GetRightItem()) ||
                SerpentPanel.Visible || SerpentDepotPanel.Visible) { Hide(); return; }

            if (Time.unscaledTime >= next)
            {
                // Unscaled time keeps the 0.1 s target polling going even when the game's time
                // scale is zero.
                next = Time.unscaledTime + 0.1f;
                GameObject target = SerpentSelection.WandTarget(player);
                SerpentBody body = target ? target.GetComponentInParent<SerpentBody>() : null;
                // A serpent body wins over a depot; the depot lookup only runs when the target has
                // no SerpentBody parent.
                SerpentDepot depot = !body && target ? target.GetComponentInParent<SerpentDepot>() : null;
                Transform hovered = body ? body.transform : depot ? depot.transform : null;
                // Hide runs before the new subject is stored because Hide clears subject; if Build
                // fails (a shader asset missing or no mesh renderers), the subject is cleared
                // again, so the next tick sees a change and retries.
                if (hovered != subject) { Hide(); subject = hovered; if (subject && !Build()) { Hide(); return; } }
            }
            if (!subject) { if (commands != null) Hide(); return; }

            Camera current = GameCamera.instance ? GameCamera.instance.m_camera : Camera.main;
            // Hide also nulls camera, so after every hide the buffer is recreated here on the
            // current camera once a subject exists again.
            if (camera != current)
            {
                Detach(); camera = current;
                if (camera)
                {
                    commands = new CommandBuffer { name = "Wand serpent hover" };
                    camera.AddCommandBuffer(CameraEvent.AfterEverything, commands);
                }
            }
            if (commands != null) FarmStorageHighlight.Draw(commands, subjects, mask, outline);
        }

        private bool Build()
        {
            Shader maskShader = FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionmask.shader");
            Shader outlineShader = FarmSpiritVisual.Asset<Shader>("assets/fenvelor/selectionoutline.shader");
            if (!maskShader || !outlineShader) return false;
            mask = new Material(maskShader);
            outline = new Material(outlineShader);
            outline.SetColor("_Color", Tint);
            subjects.AddRange(subject.GetComponentsInChildren<Renderer>()
                .Where(r => r is MeshRenderer || r is SkinnedMeshRenderer));
            // An empty list counts as failure, so a target with only non-mesh renderers gets no
            // outline.
            return subjects.Count > 0;
        }

        private void Detach()
        {
            if (camera && commands != null) camera.RemoveCommandBuffer(CameraEvent.AfterEverything, commands);
            commands?.Release();
            commands = null;
            camera = null;
        }

        private void Hide()
        {
            Detach();
            if (mask) Destroy(mask);
            if (outline) Destroy(outline);
            mask = outline = null;
            subject = null;
            subjects.Clear();
        }

        private void OnDestroy() { Hide(); }
    }
}
