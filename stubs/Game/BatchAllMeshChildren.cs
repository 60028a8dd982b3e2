// Stands in for the game's BatchAllMeshChildren: it takes over drawing many copies of one plant mesh,
// grouping them in batches of at most 1023 (the most one instanced draw call takes). Nothing is drawn
// here; each slot keeps the plant's position, tile and size so callers can find and grow plants.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BatchAllMeshChildren : MonoBehaviour
{
    public const int MaxChildrenPerBatch = 1023;

    // Instantiate copies components member by member, which can leave a copy sharing these lists with
    // its original (the prefab). The lists remember the instance ID of the component that made them,
    // and a copy (which gets a new ID) makes its own on first use, carrying the contents over as
    // Unity's serialized copy would. An ID, not a reference, so Instantiate's remapping leaves it be.
    private int listsOwnerId;
    private List<Vector3> positions = new List<Vector3>();
    private List<int> tiles = new List<int>();

    // One size per slot, per batch; the batch number is the mesh index.
    private List<List<float>> batchSizes = new List<List<float>>();

    public BatchAllMeshChildren()
    {
        listsOwnerId = GetInstanceID();
    }

    // Positions of every batched plant, in the order they were added.
    public List<Vector3> batchedPositions
    {
        get
        {
            OwnLists();
            return positions;
        }
    }

    // The growth-tile index of each batched plant, matching batchedPositions; -1 for outdoors.
    public List<int> batchedTiles
    {
        get
        {
            OwnLists();
            return tiles;
        }
    }

    // Adds the filter's object as the next slot and returns (mesh index, child index) for it. With
    // disableRenderer the object's own renderer is switched off, since the batch draws it now.
    public (int, int) AddToBatchedChildren(MeshFilter filter, bool disableRenderer, int tileIndex)
    {
        if (filter == null)
        {
            throw new ArgumentNullException(nameof(filter), "A batched child needs a MeshFilter.");
        }
        OwnLists();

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
        positions.Add(filter.transform.position);
        tiles.Add(tileIndex);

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
        OwnLists();
        return batchSizes[meshIndex][childIndex];
    }

    public void SetSize(int meshIndex, int childIndex, float size)
    {
        OwnLists();
        batchSizes[meshIndex][childIndex] = size;
    }

    private void OwnLists()
    {
        if (listsOwnerId == GetInstanceID())
        {
            return;
        }
        // A copy still points at its original's lists; it takes its own with the same contents.
        positions = new List<Vector3>(positions);
        tiles = new List<int>(tiles);
        List<List<float>> copied = new List<List<float>>(batchSizes.Count);
        for (int i = 0; i < batchSizes.Count; i++)
        {
            copied.Add(new List<float>(batchSizes[i]));
        }
        batchSizes = copied;
        listsOwnerId = GetInstanceID();
    }
}
