/*
 * Stand-in for SharpDX.MediaFoundation, which no registry serves. It holds only the members
 * H264.cs calls and hands each one on to Windows' own Media Foundation through the COM
 * interfaces of NAudio.Wasapi (NAudio.MediaFoundation): a Transform is the COM object of its class
 * id kept as an IMFTransform, and media types, samples, buffers and attributes are the real
 * IMFMediaType, IMFSample, IMFMediaBuffer and IMFAttributes objects. It runs only on Windows.
 */
using System;
using System.Runtime.InteropServices;
using NAudio.MediaFoundation;

namespace SharpDX.MediaFoundation
{
    public static class MediaManager
    {
        /// <summary>
        /// The lite flag is ignored and Media Foundation always starts in full, whereas SharpDX
        /// passes MFSTARTUP_LITE when the flag is true.
        /// </summary>
        public static void Startup(bool lite) => MediaFoundationApi.Startup();
    }

    /// <summary>
    /// Methods must stay in this exact order, because COM interop calls them by position in the
    /// vtable. Unused methods are still declared to keep the later slots correct.
    /// </summary>
    [ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICodecAPI
    {
        void IsSupported(ref Guid api);
        void IsModifiable(ref Guid api);
        void GetParameterRange(ref Guid api, out object min, out object max, out object pas);
        void GetParameterValues(ref Guid api, out IntPtr valeurs, out int nombre);
        void GetDefaultValue(ref Guid api, out object valeur);
        void GetValue(ref Guid api, out object valeur);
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
        internal const int TransformNeedMoreInput = unchecked((int)0xC00D6D72);
    }

    public struct TOutputStreamInformation { public int DwFlags, CbSize, CbAlignment; }
    public struct TOutputDataBuffer { public int DwStreamID; public Sample PSample; public int DwStatus; }

    /// <summary>Attributes of a Media Foundation object: GUID, UINT32 or UINT64 by the key's type.</summary>
    public class MediaAttributes : IDisposable
    {
        readonly IMFAttributes attributs;
        internal MediaAttributes(IMFAttributes attributs) { this.attributs = attributs; }

        public void Set<T>(Guid cle, T valeur)
        {
            switch ((object)valeur)
            {
                case Guid g: attributs.SetGUID(cle, g); break;
                case long l: attributs.SetUINT64(cle, l); break;
                // Only Guid and long get their own setter here. Any other value is stored as
                // UINT32 through Convert.ToInt32, so a double or a string is converted or throws,
                // whereas SharpDX stores those with SetDouble or SetString.
                default: attributs.SetUINT32(cle, Convert.ToInt32(valeur)); break;
            }
        }

        public void Set<T>(MediaAttributeKey<T> cle, T valeur) => Set(cle.Guid, valeur);

        /// <summary>A missing attribute throws SharpDXException with Media Foundation's code.</summary>
        public T Get<T>(MediaAttributeKey<T> cle)
        {
            try
            {
                if (typeof(T) == typeof(Guid)) { attributs.GetGUID(cle.Guid, out Guid g); return (T)(object)g; }
                if (typeof(T) == typeof(long)) { attributs.GetUINT64(cle.Guid, out long l); return (T)(object)l; }
                attributs.GetUINT32(cle.Guid, out int i);
                return (T)(object)i;
            }
            catch (COMException e) { throw new SharpDXException(new Result(e.HResult)); }
        }

        public void Dispose() => Marshal.ReleaseComObject(attributs);
    }

    public sealed class MediaType : MediaAttributes
    {
        internal readonly IMFMediaType Type;
        public MediaType() : this(MediaFoundationApi.CreateMediaType()) { }
        internal MediaType(IMFMediaType type) : base(type) { Type = type; }
    }

    public sealed class MediaBuffer : IDisposable
    {
        internal readonly IMFMediaBuffer Tampon;
        internal MediaBuffer(IMFMediaBuffer tampon) { Tampon = tampon; }
        public int CurrentLength
        {
            get { Tampon.GetCurrentLength(out int n); return n; }
            set => Tampon.SetCurrentLength(value);
        }
        public IntPtr Lock(out int max, out int actuelle) { Tampon.Lock(out IntPtr p, out max, out actuelle); return p; }
        public void Unlock() => Tampon.Unlock();
        public void Dispose() => Marshal.ReleaseComObject(Tampon);
    }

    public sealed class Sample : IDisposable
    {
        internal readonly IMFSample Echantillon = MediaFoundationApi.CreateSample();
        /// <summary>
        /// Both times are write-only in this stub; SharpDX's Sample can also read them back.
        /// </summary>
        public long SampleTime { set => Echantillon.SetSampleTime(value); }
        public long SampleDuration { set => Echantillon.SetSampleDuration(value); }
        public void AddBuffer(MediaBuffer b) => Echantillon.AddBuffer(b.Tampon);
        public void Dispose() => Marshal.ReleaseComObject(Echantillon);
    }

    public static class MediaFactory
    {
        public static MediaBuffer CreateMemoryBuffer(int taille) => new MediaBuffer(MediaFoundationApi.CreateMemoryBuffer(taille));
        public static Sample CreateSample() => new Sample();
    }

    /// <summary>A Media Foundation transform, created from its class id; NativePointer is its IUnknown.</summary>
    public sealed class Transform : ComObject
    {
        readonly IMFTransform mft;

        public Transform(Guid classe) : this(Activator.CreateInstance(System.Type.GetTypeFromCLSID(classe, true))) { }
        Transform(object com) : base(Marshal.GetIUnknownForObject(com))
        {
            mft = (IMFTransform)com;
            mft.GetAttributes(out IMFAttributes a);
            Attributes = new MediaAttributes(a);
        }

        public MediaAttributes Attributes { get; }
        public void SetInputType(int flux, MediaType t, int drapeaux) => mft.SetInputType(flux, t.Type, (_MFT_SET_TYPE_FLAGS)drapeaux);
        public void SetOutputType(int flux, MediaType t, int drapeaux) => mft.SetOutputType(flux, t.Type, (_MFT_SET_TYPE_FLAGS)drapeaux);

        public void GetOutputStreamInfo(int flux, out TOutputStreamInformation info)
        {
            mft.GetOutputStreamInfo(flux, out MFT_OUTPUT_STREAM_INFO i);
            info = new TOutputStreamInformation { DwFlags = (int)i.dwFlags, CbSize = i.cbSize, CbAlignment = i.cbAlignment };
        }

        /// <summary>False once the list of output types is exhausted.</summary>
        public bool TryGetOutputAvailableType(int flux, int index, out MediaType t)
        {
            t = null;
            try { mft.GetOutputAvailableType(flux, index, out IMFMediaType m); t = new MediaType(m); return true; }
            catch (COMException e) when (e.HResult == MediaFoundationErrors.MF_E_NO_MORE_TYPES) { return false; }
        }

        public void ProcessMessage(TMessageType message, IntPtr parametre) => mft.ProcessMessage((MFT_MESSAGE_TYPE)message, parametre);
        public void ProcessInput(int flux, Sample s, int drapeaux) => mft.ProcessInput(flux, s.Echantillon, drapeaux);

        /// <summary>False when the transform needs more input; a stream change throws SharpDXException.</summary>
        public bool ProcessOutput(TransformProcessOutputFlags f, TOutputDataBuffer[] sorties, out TransformProcessOutputStatus statut)
        {
            var o = new MFT_OUTPUT_DATA_BUFFER[sorties.Length];
            for (int i = 0; i < o.Length; i++) o[i] = new MFT_OUTPUT_DATA_BUFFER { dwStreamID = sorties[i].DwStreamID, pSample = sorties[i].PSample?.Echantillon };
            int hr = mft.ProcessOutput((_MFT_PROCESS_OUTPUT_FLAGS)f, o.Length, o, out _MFT_PROCESS_OUTPUT_STATUS s);
            statut = (TransformProcessOutputStatus)s;
            for (int i = 0; i < o.Length; i++)
            {
                sorties[i].DwStatus = (int)o[i].dwStatus;
                if (o[i].pEvents != null) Marshal.ReleaseComObject(o[i].pEvents);
            }
            if (hr == ResultCode.TransformNeedMoreInput) return false;
            if (hr == ResultCode.TransformStreamChange.Result.Code) throw new SharpDXException(ResultCode.TransformStreamChange);
            new Result(hr).CheckError();
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { Attributes.Dispose(); Marshal.ReleaseComObject(mft); }
            base.Dispose(disposing);
        }
    }
}
