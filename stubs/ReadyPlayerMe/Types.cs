// Stand-in for Ready Player Me's avatar SDK (ReadyPlayerMe.Core): the enums, settings and event arguments of the loaders.
using System;
using UnityEngine;

namespace ReadyPlayerMe.Core
{
    public enum Lod
    {
        High,
        Medium,
        Low,
    }

    public enum TextureAtlas
    {
        None,
        High,
        Medium,
        Low,
    }

    public enum BodyType
    {
        None,
        FullBody,
        HalfBody,
    }

    public enum OutfitGender
    {
        None,
        Masculine,
        Feminine,
    }

    public enum MeshType
    {
        HeadMesh,
        BeardMesh,
        TeethMesh,
        FullBody,
    }

    public enum FailureType
    {
        None,
        UrlProcessError,
        ModelDownloadError,
        MetadataDownloadError,
        AvatarRenderError,
    }

    public enum AvatarRenderScene
    {
        FullBodyPostureTransparent,
        HalfBodyPortrait,
        HalfBodyPortraitTransparent,
        FullBodyPortrait,
        FullBodyPortraitTransparent,
    }

    /// <summary>What the service says about an avatar.</summary>
    [System.Serializable]
    public struct AvatarMetadata
    {
        public BodyType BodyType;
        public OutfitGender OutfitGender;
    }

    /// <summary>How an avatar is to be delivered; the stand-in's humanoid is the same at every setting.</summary>
    public class AvatarConfig
    {
        public Lod Lod = Lod.Medium;
        public TextureAtlas TextureAtlas = TextureAtlas.None;
    }

    [System.Serializable]
    public class CompletionEventArgs : EventArgs
    {
        public GameObject Avatar;
        public string Url;
        public AvatarMetadata Metadata;
    }

    public class FailureEventArgs : EventArgs
    {
        public string Url;
        public string Message;
        public FailureType Type;
    }
}

namespace ReadyPlayerMe
{
    /// <summary>The SDK's root namespace, named by the files in usings only.</summary>
    public static class SdkInfo
    {
    }
}

namespace ReadyPlayerMe.AvatarLoader
{
    /// <summary>The namespace of the SDK's older loader, named by the files in usings only.</summary>
    public static class LoaderInfo
    {
    }
}
