/*
 * Collects unscaled frame times into a buffer, then reports average FPS and the 95th-percentile
 * frame time. Begin creates at most one DontSave object at a time. Awake records the start time
 * and the current effects settings, and Update cancels if those settings change. The component
 * destroys its own object after it reports or cancels.
 */
using System;
using UnityEngine;

namespace DynamicStorageMaterials;

// Optional developer measurement: a 10-second sample after two seconds of settling.
internal sealed class MaterialsFpsSample : MonoBehaviour
{
  /// <summary>
  /// A full buffer ends the measurement early.
  /// </summary>
  private readonly float[] frames = new float[10000];
  private int count;
  private float start;
  private float total;
  private bool effects;
  private bool shared;
  /// <summary>
  /// Set in Awake and cleared only by the same instance, so Begin cannot start a second sample.
  /// </summary>
  private static MaterialsFpsSample active;

  internal static void Begin()
  {
    if (active) return;
    var go = new GameObject("DSM_FpsSample");
    go.hideFlags = HideFlags.DontSave;
    go.AddComponent<MaterialsFpsSample>();
  }

  private void Awake()
  {
    active = this;
    start = Time.unscaledTime;
    effects = MaterialEffectsPreference.Enabled;
    shared = MaterialEffectsPreference.Shared;
    Message("FPS sample: hold the camera still. Measuring after 2 seconds.");
  }

  private void OnDestroy() { if (active == this) active = null; }

  private void Update()
  {
    if (MaterialEffectsPreference.Enabled != effects || MaterialEffectsPreference.Shared != shared)
    {
      Message("FPS sample cancelled: effects changed during measurement.");
      Destroy(gameObject);
      return;
    }
    if (Time.unscaledTime - start < 2f) return;
    float dt = Time.unscaledDeltaTime;
    // Zero or non-finite frame times are skipped and count toward neither the average nor the
    // percentile.
    if (dt > 0f && StorageViewerState.Finite(dt) && count < frames.Length)
    {
      frames[count++] = dt;
      total += dt;
    }
    // Sampling ends 12 seconds after start, that is after 10 seconds of samples, or when the
    // buffer is full.
    if (Time.unscaledTime - start < 12f && count < frames.Length) return;
    if (count > 0)
    {
      Array.Sort(frames, 0, count);
      // With 600 frames, the index is ceil(570)-1 = 569. With 1 frame, it is 0. Min keeps the
      // index inside the sorted range.
      int index = Math.Min(count - 1, (int)Math.Ceiling(count * 0.95) - 1);
      float percentile = frames[index];
      // The average is frames over summed time, so 600 frames in 10 seconds shows 60.0.
      Message("Model effects " + (effects ? (shared ? "SHARED" : "PER MODEL") : "OFF")
        + ": " + (count / total).ToString("0.0") + " average FPS · "
        + (percentile * 1000f).ToString("0.00") + " ms 95th-percentile frame · " + count + " frames");
    }
    Destroy(gameObject);
  }

  private static void Message(string text)
  {
    if (MaterialLogging.DebugEnabled) Jotunn.Logger.LogInfo(text);
    if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
  }
}
