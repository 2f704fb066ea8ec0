/*
 * Asset holding per-disc item settings: name, prefab, icon, a value range defaulting to 45–95,
 * weight, and held position and rotation offsets.
 */
using UnityEngine;

namespace JoJoScrap;

public class VinylDiscDefinition : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public int minValue = 45;
    public int maxValue = 95;
    public float weight = 1.05f;
    public Vector3 positionOffset = new Vector3(-0.1f, 0.15f, 0.05f);
    public Vector3 rotationOffset = new Vector3(0f, 0f, 90f);
}
