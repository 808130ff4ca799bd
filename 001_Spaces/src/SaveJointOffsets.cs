/*
 * Stores source-to-target bone name pairs, each with a rotation offset, as a ScriptableObject
 * asset created from the Spaces/JointOffsets menu and filled through Clear and Add.
 * SaveJointOffsets has no members.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "JointOffsets", menuName = "Spaces/JointOffsets", order = 1)]
public class JointOffsets : ScriptableObject
{
    [Serializable]
    public class JointOffset
    {
        public string sourceBone = "";
        public string targetBone = "";
        public Quaternion offsetRotation;
        public JointOffset(string source, string target, Quaternion offset)
        {
            sourceBone = source;
            targetBone = target; 
            offsetRotation = offset;
        }
    }

    public void Clear()
    {
        jointOffsets.Clear();
    }

    /// <summary>
    /// Appends without checking for an existing pair, so call Clear first when rebuilding the list.
    /// </summary>
    public void Add(string source, string target, Quaternion offset)
    {
        jointOffsets.Add(new JointOffset(source, target, offset));
    }

    public List<JointOffset> jointOffsets = new List<JointOffset>();
}

public class SaveJointOffsets : MonoBehaviour
{

}
