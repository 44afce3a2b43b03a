/*
 * Stand-in for SharpDX.MediaFoundation, which no registry serves: Media Foundation is a part of
 * Windows. It holds only the members Onyx_Noyau.cs calls. Types and buffers work in memory, but a
 * Transform cannot be created: its constructor throws NotSupportedException, so the H.264 codecs
 * report that video is unavailable and the rest of the program runs on.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SharpDX.MediaFoundation
{
    public static class MediaManager
    {
        public static void Startup(bool lite) { }
    }

    [ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICodecAPI
    {
        void SetValue(ref Guid api, ref object valeur);
    }

    public sealed class MediaAttributeKey<T>
    {
        public readonly Guid Guid;
        public MediaAttributeKey(string guid) { Guid = new Guid(guid); }
    }

    public static class MediaTypeAttributeKeys
    {
        public static readonly MediaAttributeKey<Guid> MajorType = new MediaAttributeKey<Guid>("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        public static readonly MediaAttributeKey<Guid> Subtype = new MediaAttributeKey<Guid>("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        public static readonly MediaAttributeKey<int> AvgBitrate = new MediaAttributeKey<int>("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
        public static readonly MediaAttributeKey<long> FrameSize = new MediaAttributeKey<long>("1652c33d-d6b2-4012-b834-72030849a37d");
        public static readonly MediaAttributeKey<long> FrameRate = new MediaAttributeKey<long>("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        public static readonly MediaAttributeKey<long> PixelAspectRatio = new MediaAttributeKey<long>("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        public static readonly MediaAttributeKey<int> InterlaceMode = new MediaAttributeKey<int>("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        public static readonly MediaAttributeKey<int> Mpeg2Profile = new MediaAttributeKey<int>("ad76a80b-2d5c-4e0b-b375-64e520137036");
        public static readonly MediaAttributeKey<int> DefaultStride = new MediaAttributeKey<int>("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    }

    public static class MediaTypeGuids { public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71"); }

    public static class VideoFormatGuids
    {
        public static readonly Guid H264 = new Guid("34363248-0000-0010-8000-00aa00389b71");
        public static readonly Guid NV12 = new Guid("3231564e-0000-0010-8000-00aa00389b71");
    }

    public enum VideoInterlaceMode { Progressive = 2 }
    public enum TMessageType { NotifyBeginStreaming = 0x10000000, NotifyStartOfStream = 0x10000003 }
    public enum TransformProcessOutputFlags { None = 0 }
    public enum TransformProcessOutputStatus { None = 0 }

    public static class ResultCode
    {
        public static readonly ResultDescriptor TransformStreamChange = new ResultDescriptor(unchecked((int)0xC00D6D61), "SharpDX.MediaFoundation", "MF_E_TRANSFORM_STREAM_CHANGE", "TransformStreamChange");
    }

    public struct TOutputStreamInformation { public int DwFlags, CbSize, CbAlignment; }
    public struct TOutputDataBuffer { public int DwStreamID; public Sample PSample; public int DwStatus; }

    /// <summary>Attributes kept in memory, by key.</summary>
    public class MediaAttributes : IDisposable
    {
        readonly Dictionary<Guid, object> valeurs = new Dictionary<Guid, object>();
        public void Set<T>(Guid cle, T valeur) => valeurs[cle] = valeur;
        public void Set<T>(MediaAttributeKey<T> cle, T valeur) => valeurs[cle.Guid] = valeur;
        public T Get<T>(MediaAttributeKey<T> cle) => valeurs.TryGetValue(cle.Guid, out var v) ? (T)v : throw new SharpDXException(Result.Fail);
        public void Dispose() { }
    }

    public sealed class MediaType : MediaAttributes { }

    public sealed class MediaBuffer : IDisposable
    {
        IntPtr memoire;
        readonly int capacite;
        public int CurrentLength { get; set; }
        internal MediaBuffer(int capacite) { this.capacite = capacite; memoire = Marshal.AllocHGlobal(Math.Max(1, capacite)); }
        public IntPtr Lock(out int max, out int actuelle) { max = capacite; actuelle = CurrentLength; return memoire; }
        public void Unlock() { }
        public void Dispose() { if (memoire != IntPtr.Zero) Marshal.FreeHGlobal(memoire); memoire = IntPtr.Zero; }
    }

    public sealed class Sample : IDisposable
    {
        readonly List<MediaBuffer> tampons = new List<MediaBuffer>();
        public long SampleTime { get; set; }
        public long SampleDuration { get; set; }
        public void AddBuffer(MediaBuffer b) => tampons.Add(b);
        public void Dispose() { }
    }

    public static class MediaFactory
    {
        public static MediaBuffer CreateMemoryBuffer(int taille) => new MediaBuffer(taille);
        public static Sample CreateSample() => new Sample();
    }

    /// <summary>A Media Foundation transform: none can be created outside Windows' Media Foundation.</summary>
    public sealed class Transform : ComObject
    {
        public Transform(Guid classe) => throw new NotSupportedException("Media Foundation n'est pas disponible.");
        public MediaAttributes Attributes { get; } = new MediaAttributes();
        public void SetInputType(int flux, MediaType t, int drapeaux) => throw new NotSupportedException();
        public void SetOutputType(int flux, MediaType t, int drapeaux) => throw new NotSupportedException();
        public void GetOutputStreamInfo(int flux, out TOutputStreamInformation info) => throw new NotSupportedException();
        public bool TryGetOutputAvailableType(int flux, int index, out MediaType t) => throw new NotSupportedException();
        public void ProcessMessage(TMessageType message, IntPtr parametre) => throw new NotSupportedException();
        public void ProcessInput(int flux, Sample s, int drapeaux) => throw new NotSupportedException();
        public bool ProcessOutput(TransformProcessOutputFlags f, TOutputDataBuffer[] sorties, out TransformProcessOutputStatus statut) => throw new NotSupportedException();
    }
}
