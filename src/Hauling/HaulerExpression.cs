using System;
using UnityEngine;

namespace Fenvelor.Hauling;

// Blinks the eyes and leans the model with its motion.
internal sealed class HaulerExpression : MonoBehaviour {
    private HaulerSpirit spirit;
    private Transform model, left, right;
    private Vector3 previous;

    private void Start() {
        spirit = GetComponent<HaulerSpirit>();
        model = transform.Find("HaulerSpiritVisual");
        previous = transform.position;
        if (model) {
            left = model.Find("HaulerEyeLeft");
            right = model.Find("HaulerEyeRight");
        }
    }

    internal static float Blink(double seconds, Guid worker) {
        // Offsets each worker's blink so they do not blink in unison.
        double offset = BitConverter.ToUInt32(worker.ToByteArray(), 0) % 1000 * .013;
        float t = (float)((seconds + offset) % 6.3);
        // Every 6.3 s the lid closes to 8% and reopens over 0.22 s; the sine peaks mid-blink.
        return t >= .22f ? 1 : Mathf.Lerp(1, .08f, Mathf.Sin(t / .22f * Mathf.PI));
    }

    private void LateUpdate() {
        if (!model || !spirit || spirit.State == null || !ZNet.instance) return;
        float eye = Blink(ZNet.instance.GetTimeSeconds(), spirit.State.Worker);
        if (left) left.localScale = new Vector3(1, eye, 1);
        if (right) right.localScale = new Vector3(1, eye, 1);

        // Short body-space lean from actual motion, blended without a jerky reset at the beginning.
        Vector3 velocity = (transform.position - previous) / Mathf.Max(Time.deltaTime, .001f);
        previous = transform.position;
        Vector3 local = transform.InverseTransformDirection(velocity);
        // Forward speed pitches up to ±8°, sideways speed rolls up to ±9°.
        Quaternion target = Quaternion.Euler(Mathf.Clamp(local.z * 1.1f, -8, 8), 0, Mathf.Clamp(-local.x * 1.6f, -9, 9));
        // Frame-rate independent easing toward the target lean.
        model.localRotation = Quaternion.Slerp(model.localRotation, target, 1 - Mathf.Exp(-8 * Time.deltaTime));
    }
}
