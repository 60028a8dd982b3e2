// Stands in for the game's BatchAllMeshChildren: it takes over drawing many copies of one plant mesh,
// grouping them in batches of at most 1023 (the most one instanced draw call takes). Nothing is drawn
// here; each slot keeps the plant's position, tile and size so callers can find and grow plants.
using System.Collections.Generic;
using UnityEngine;

public class BatchAllMeshChildren : MonoBehaviour
{
    public const int MaxChildrenPerBatch = 1023;

    // Positions of every batched plant, in the order they were added.
    public List<Vector3> batchedPositions = new List<Vector3>();

    // The growth-tile index of each batched plant, matching batchedPositions; -1 for outdoors.
    public List<int> batchedTiles = new List<int>();

    // One size per slot, per batch; the batch number is the mesh index.
    private List<List<float>> batchSizes = new List<List<float>>();

    // Adds the filter's object as the next slot and returns (mesh index, child index) for it. With
    // disableRenderer the object's own renderer is switched off, since the batch draws it now.
    public (int, int) AddToBatchedChildren(MeshFilter filter, bool disableRenderer, int tileIndex)
    {

        List<float> batch;
        if (batchSizes.Count == 0 || batchSizes[batchSizes.Count - 1].Count >= MaxChildrenPerBatch)
        {
            batch = new List<float>();
            batchSizes.Add(batch);
        }
        else
        {
            batch = batchSizes[batchSizes.Count - 1];
        }

        int meshIndex = batchSizes.Count - 1;
        int childIndex = batch.Count;
        batch.Add(filter.transform.localScale.x);
        batchedPositions.Add(filter.transform.position);
        batchedTiles.Add(tileIndex);

        if (disableRenderer)
        {
            MeshRenderer meshRenderer = filter.GetComponent<MeshRenderer>();
            if (meshRenderer != null)
            {
                meshRenderer.enabled = false;
            }
        }
        return (meshIndex, childIndex);
    }

    public float GetSize(int meshIndex, int childIndex)
    {
        return batchSizes[meshIndex][childIndex];
    }

    public void SetSize(int meshIndex, int childIndex, float size)
    {
        batchSizes[meshIndex][childIndex] = size;
    }
}
