// Stand-in for the game: small shared types — Vector2i, Utils, the Hoverable/Interactable interfaces, LightFlicker and ObjectFlicker, GameCamera and Heightmap.
using System;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 397 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class Utils
{
    /// <summary>The prefab name of an instance: the name up to "(Clone)" or the first space.</summary>
    public static string GetPrefabName(string name)
    {
        if (string.IsNullOrEmpty(name)) return name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (clone >= 0) name = name.Substring(0, clone);
        int space = name.IndexOf(' ');
        return space > 0 ? name.Substring(0, space) : name;
    }
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

/// <summary>A light's flicker settings (lights draw nothing here, so the values are only held).</summary>
public partial class LightFlicker : MonoBehaviour
{
    public enum LightFlashSettings { Default, Off, AlwaysOn, Smooth }
    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;
    public float m_movement = 0.1f;
    public float m_ttl;
    public float m_fadeDuration = 0.2f;
    public float m_fadeInDuration;
    public LightFlashSettings m_flashingLightsSetting;
    public float m_accessibilityBrightnessMultiplier = 1f;
}

/// <summary>Moves, turns and pulses its object around its starting pose.</summary>
public partial class ObjectFlicker : MonoBehaviour
{
    public float SpeedMultiplier = 1f;
    public float m_movementSpeed;
    public Vector3 m_movementRange;
    public float m_moveSpeedDelta;
    public Vector3 m_rotationSpeed;
    public bool m_SetConstantRotationSpeed;
    public float m_DirectionChangeSpeed;
    public float m_scaleSpeed;
    public Vector3 m_scaleRange;
    public bool m_uniformX;
    private Vector3 m_basePosition, m_baseScale;
    private float m_time;

    private void Start() { m_basePosition = transform.localPosition; m_baseScale = transform.localScale; }

    private void Update()
    {
        float dt = Time.deltaTime * SpeedMultiplier;
        m_time += dt;
        transform.localPosition = m_basePosition + m_movementRange * Mathf.Sin(m_time * m_movementSpeed);
        transform.localRotation = transform.localRotation * Quaternion.Euler(m_rotationSpeed * dt);
        float pulse = Mathf.Sin(m_time * m_scaleSpeed);
        Vector3 scale = Vector3.Scale(m_baseScale, Vector3.one + m_scaleRange * pulse);
        if (m_uniformX) scale.z = scale.x;
        transform.localScale = scale;
    }
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    /// <summary>
    /// This stub's camera only registers itself as the instance, and nothing moves or aims it,
    /// unlike the game's camera, which follows the local player.
    /// </summary>
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>A piece of terrain (flat, at height 0).</summary>
public partial class Heightmap : MonoBehaviour
{
    /// <summary>
    /// worldPos is ignored and the terrain object's own y is returned, whereas the game's heightmap
    /// samples its height grid at that point.
    /// </summary>
    public float GetHeight(Vector3 worldPos) => transform.position.y;
}
