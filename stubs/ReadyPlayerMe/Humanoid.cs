// Stand-in for the avatars of the Ready Player Me service: the plain humanoid a load builds.
using ReadyPlayerMe.Core;
using UnityEngine;

namespace ReadyPlayerMe.StandIn
{
    /// <summary>
    /// A plain humanoid named after its id, with an Animator (as a loaded avatar has): an "Armature" with Ready Player Me's bone names
    /// (Hips, Spine, Spine1, Spine2, Neck, Head, HeadTop_End, LeftShoulder, LeftArm, LeftForeArm,
    /// LeftHand, LeftUpLeg, LeftLeg, LeftFoot, LeftToeBase, LeftToe_End and the right side) at a
    /// standing height of about 1.75, and skinned mesh renderer placeholders Wolf3D_Head,
    /// Wolf3D_Teeth and Wolf3D_Body (a masculine outfit also Wolf3D_Beard). A half body has no
    /// legs, and its hands hang from Spine2 without shoulders or arms.
    /// </summary>
    public static class Humanoid
    {
        public static string MeshName(MeshType meshType)
        {
            switch (meshType)
            {
                case MeshType.BeardMesh: return "Wolf3D_Beard";
                case MeshType.TeethMesh: return "Wolf3D_Teeth";
                case MeshType.FullBody: return "Wolf3D_Body";
                default: return "Wolf3D_Head";
            }
        }

        public static GameObject Build(string id, AvatarMetadata metadata)
        {
            var root = new GameObject(id);
            root.AddComponent<Animator>();
            Transform armature = Bone("Armature", root.transform, Vector3.zero);
            bool halfBody = metadata.BodyType == BodyType.HalfBody;

            Transform hips = Bone("Hips", armature, new Vector3(0f, halfBody ? 0f : 0.95f, 0f));
            Transform spine = Bone("Spine", hips, new Vector3(0f, 0.1f, 0f));
            Transform spine1 = Bone("Spine1", spine, new Vector3(0f, 0.12f, 0f));
            Transform spine2 = Bone("Spine2", spine1, new Vector3(0f, 0.14f, 0f));
            Transform neck = Bone("Neck", spine2, new Vector3(0f, 0.16f, 0f));
            Transform head = Bone("Head", neck, new Vector3(0f, 0.1f, 0f));
            Bone("HeadTop_End", head, new Vector3(0f, 0.18f, 0f));

            if (halfBody)
            {
                Bone("LeftHand", spine2, new Vector3(-0.2f, -0.3f, 0.1f));
                Bone("RightHand", spine2, new Vector3(0.2f, -0.3f, 0.1f));
            }
            else
            {
                Arm("Left", spine2, -1f);
                Arm("Right", spine2, 1f);
                Leg("Left", hips, -1f);
                Leg("Right", hips, 1f);
            }

            Mesh(root.transform, "Wolf3D_Head");
            Mesh(root.transform, "Wolf3D_Teeth");
            Mesh(root.transform, "Wolf3D_Body");
            if (metadata.OutfitGender == OutfitGender.Masculine) Mesh(root.transform, "Wolf3D_Beard");
            return root;
        }

        static void Arm(string side, Transform spine2, float sign)
        {
            Transform shoulder = Bone(side + "Shoulder", spine2, new Vector3(0.06f * sign, 0.1f, 0f));
            Transform arm = Bone(side + "Arm", shoulder, new Vector3(0.12f * sign, 0f, 0f));
            Transform foreArm = Bone(side + "ForeArm", arm, new Vector3(0.27f * sign, 0f, 0f));
            Bone(side + "Hand", foreArm, new Vector3(0.25f * sign, 0f, 0f));
        }

        static void Leg(string side, Transform hips, float sign)
        {
            Transform upLeg = Bone(side + "UpLeg", hips, new Vector3(0.09f * sign, -0.05f, 0f));
            Transform leg = Bone(side + "Leg", upLeg, new Vector3(0f, -0.42f, 0f));
            Transform foot = Bone(side + "Foot", leg, new Vector3(0f, -0.4f, 0f));
            Transform toe = Bone(side + "ToeBase", foot, new Vector3(0f, -0.06f, 0.12f));
            Bone(side + "Toe_End", toe, new Vector3(0f, 0f, 0.05f));
        }

        static Transform Bone(string name, Transform parent, Vector3 localPosition)
        {
            Transform bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.localPosition = localPosition;
            return bone;
        }

        static void Mesh(Transform root, string name)
        {
            var part = new GameObject(name);
            part.transform.SetParent(root, false);
            part.AddComponent<SkinnedMeshRenderer>().sharedMesh = new UnityEngine.Mesh { name = name };
        }
    }
}
