/*
 * Copies bone rotations from a source hierarchy to a target hierarchy every frame, using offsets
 * stored in a JointOffsets asset. Start resolves each stored bone name to a Transform by a
 * recursive search under source and target, keeping only the pairs where both bones are found.
 * Update then sets each target bone's world rotation from its source bone.
 */
using System.Collections.Generic;
using UnityEngine;

public class TransferJointRotation : MonoBehaviour
{
    [System.Serializable]
    public class RuntimeJointOffset
    {
      
        public Transform sourceBone;
        public Transform targetBone;
        public Quaternion offset = Quaternion.identity;

        public RuntimeJointOffset(Transform source, Transform target, Quaternion offset)
        {
            sourceBone = source;
            targetBone = target;
            this.offset = offset;
        }
    }



    public JointOffsets jointOffsets;
    public Transform source;
    public Transform target; 
    List<RuntimeJointOffset> runtimeJointOffsets = new List<RuntimeJointOffset>();

    // Start is called before the first frame update
    void Start()
    {
        PopulateRuntimeInfo();
    }

    // Update is called once per frame
    void Update()
    {
        TransferRotation();
    }

    void PopulateRuntimeInfo()
    {
        // Names are resolved only once, so bones renamed or added after Start are ignored;
        // jointOffsets, source and target must already be set here.
        foreach(var jointInfo in jointOffsets.jointOffsets)
        {
            var sourceObject = FindGameObjectInHierarchy(source, jointInfo.sourceBone);
            if (sourceObject == null) continue;
            var targetObject = FindGameObjectInHierarchy(target, jointInfo.targetBone);
            if (targetObject == null) continue;
            runtimeJointOffsets.Add(new RuntimeJointOffset(sourceObject.transform, targetObject.transform, jointInfo.offsetRotation));
        }
    }

    void TransferRotation()
    {
        if (target == null || source == null)
        {
            Debug.LogWarning("Joint rotation transfer: Target or source is missing.");
            return;
        }

        foreach (var jointInfoRuntime in runtimeJointOffsets)
        {
            // Because the offset is multiplied on the right, it acts in the source bone's local
            // frame: a 90° offset about Y turns the target 90° about the source's own Y axis.
            jointInfoRuntime.targetBone.rotation = jointInfoRuntime.sourceBone.rotation * jointInfoRuntime.offset;
        }
        
    }

    GameObject FindGameObjectInHierarchy(Transform parent, string nameToFind)
    {
        // Checks the parent before its children in order, so when names are duplicated the first
        // match found in depth-first order wins.
        if (parent.name == nameToFind)
        {
            return parent.gameObject;
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            GameObject result = FindGameObjectInHierarchy(parent.GetChild(i), nameToFind);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }
}
