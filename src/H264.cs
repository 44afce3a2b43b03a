/*
 * Wraps Windows Media Foundation transforms to turn packed NV12 frames into H.264 access units and
 * back. Reglages starts Media Foundation once per process, sets codec properties through the
 * ICodecAPI interface of each transform, and packs pairs of 32-bit values into the 64-bit form
 * that frame size and frame rate attributes use. Each codec creates its transform from a fixed
 * class GUID and sets its media types. It then sends the begin-streaming and start-of-stream
 * messages before any sample. Every call feeds one input sample whose time advances by a fixed
 * step, then drains output until the transform has nothing more to give.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.MediaFoundation;

namespace Onyx {
  static class Reglages {
    static readonly object Verrou = new object();
    static bool demarre;

    public static readonly Guid Encodeur  = new Guid("6ca50344-051a-4ded-9779-a43305165e35");
    public static readonly Guid Decodeur  = new Guid("62CE7E72-4C71-4d20-B15D-452831A87D9D");

    public static readonly Guid ModeDebit     = new Guid("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid DebitMoyen    = new Guid("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid TailleGop     = new Guid("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid ImagesB       = new Guid("8d390aac-dc5c-4200-b57f-814d04babab2");
    public static readonly Guid ForcerCle     = new Guid("398c1b98-8353-475a-9ef2-8f265d260345");
    public static readonly Guid SansDelai     = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    public static readonly Guid QualiteVitesse = new Guid("98332df8-03cd-476b-89fa-3f9e442dec9f");

    /// <summary>
    /// Verrou ensures that codecs built on several threads start Media Foundation only once.
    /// </summary>
    public static void DemarrerMf() {
      lock (Verrou) {
        if (demarre) return;
        MediaManager.Startup(false);
        demarre = true;
      }
    }
    /// <summary>
    /// When Api returned null because the transform lacks ICodecAPI, settings are dropped without
    /// error, and the codec runs with its own defaults.
    /// </summary>
    public static void Poser(ICodecAPI api, Guid cle, object valeur) {
      if (api == null) return;
      api.SetValue(ref cle, ref valeur);
    }
    /// <summary>
    /// The as cast yields null instead of throwing when the interface is missing, which Poser
    /// tolerates.
    /// </summary>
    public static ICodecAPI Api(Transform t) {
      return Marshal.GetObjectForIUnknown(t.NativePointer) as ICodecAPI;
    }
    /// <summary>
    /// a goes in the high half and b in the low half: Paire(1920, 1080) is 1920 × 2^32 + 1080. The
    /// uint cast stops a negative b from sign-extending over the high half.
    /// </summary>
    public static long Paire(int a, int b) {
      return (((long)a) << 32) | (uint)b;
    }
  }

  // H.264 par Media Foundation : image NV12 -> AU, temps continu.
  public sealed class EncodeurH264 : IDisposable {
    public readonly int L, H;
    /// <summary>
    /// NV12 is a full-size luma plane plus an interleaved chroma plane of half height, so 1920×1080
    /// gives 2,073,600 × 3 / 2 = 3,110,400 bytes.
    /// </summary>
    public readonly int TailleNv12;
    private readonly Transform mft;
    private readonly ICodecAPI api;
    /// <summary>
    /// This is the capacity of every output buffer allocated in Encoder, and it is fixed at
    /// construction.
    /// </summary>
    private readonly int tailleSortie;
    /// <summary>
    /// This is the last rate sent to the encoder, kept so that Debit can ignore small changes.
    /// </summary>
    private int debit;
    /// <summary>
    /// This is the running sample time in 100-nanosecond units, and it advances by one frame per
    /// Encoder call.
    /// </summary>
    private long temps;

    public EncodeurH264(int l, int h, int debitInitial) {
      Reglages.DemarrerMf();
      L = l;
      H = h;
      TailleNv12 = l * h * 3 / 2;
      debit = debitInitial;
      // Properties are set through ICodecAPI before any media type. The H.264 output type goes on
      // first, then an NV12 input type with the same size, rate and aspect.
      mft = new Transform(Reglages.Encodeur);
      api = Reglages.Api(mft);
      Reglages.Poser(api, Reglages.SansDelai, true);
      Reglages.Poser(api, Reglages.ModeDebit, 0u);          // CBR
      Reglages.Poser(api, Reglages.DebitMoyen, (uint)debit);
      Reglages.Poser(api, Reglages.ImagesB, 0u);            // aucune B
      Reglages.Poser(api, Reglages.TailleGop, 36000u);      // rafraîchissement lent
      Reglages.Poser(api, Reglages.QualiteVitesse, 33u);    // priorité vitesse

      using (MediaType t = new MediaType()) {
        t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        t.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
        t.Set(MediaTypeAttributeKeys.AvgBitrate, debit);
        t.Set(MediaTypeAttributeKeys.FrameSize, Reglages.Paire(l, h));
        t.Set(MediaTypeAttributeKeys.FrameRate, Reglages.Paire(30, 1));
        t.Set(MediaTypeAttributeKeys.PixelAspectRatio, Reglages.Paire(1, 1));
        t.Set(MediaTypeAttributeKeys.InterlaceMode, (int)VideoInterlaceMode.Progressive);
        t.Set(MediaTypeAttributeKeys.Mpeg2Profile, 77);     // profil Main
        mft.SetOutputType(0, t, 0);
      }
      using (MediaType t = new MediaType()) {
        t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        t.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.NV12);
        t.Set(MediaTypeAttributeKeys.FrameSize, Reglages.Paire(l, h));
        t.Set(MediaTypeAttributeKeys.FrameRate, Reglages.Paire(30, 1));
        t.Set(MediaTypeAttributeKeys.PixelAspectRatio, Reglages.Paire(1, 1));
        t.Set(MediaTypeAttributeKeys.InterlaceMode, (int)VideoInterlaceMode.Progressive);
        mft.SetInputType(0, t, 0);
      }
      TOutputStreamInformation info;
      mft.GetOutputStreamInfo(0, out info);
      // Output buffers are never smaller than one uncompressed frame, even when the transform
      // reports a zero or small CbSize.
      tailleSortie = Math.Max(info.CbSize, TailleNv12);
      // Streaming starts only after both types are set, and before the first ProcessInput.
      mft.ProcessMessage(TMessageType.NotifyBeginStreaming, IntPtr.Zero);
      mft.ProcessMessage(TMessageType.NotifyStartOfStream, IntPtr.Zero);
    }

    /// <summary>
    /// Changes smaller than a twelfth of the current rate are ignored. At 1,200,000 the threshold
    /// is 100,000, so a request for 1,150,000 is dropped and one for 1,050,000 is applied. Only the
    /// ICodecAPI value moves; the output type keeps the initial rate.
    /// </summary>
    public void Debit(int bits) {
      if (Math.Abs(bits - debit) < debit / 12) return;
      debit = bits;
      Reglages.Poser(api, Reglages.DebitMoyen, (uint)bits);
    }

    // nv12 : pas = L, donc NV12 compacte attendue ; renvoie une AU
    // ou null tant que l'encodeur n'a rien produit.
    public unsafe byte[] Encoder(byte* nv12, bool cle) {
      // The key-frame request is set before this frame is submitted.
      if (cle) Reglages.Poser(api, Reglages.ForcerCle, 1u);
      // Exactly TailleNv12 bytes are read from nv12, so the caller must pass a packed buffer at
      // least that long. The copy means the caller's memory is not referenced after the call.
      using (MediaBuffer b = MediaFactory.CreateMemoryBuffer(TailleNv12))
      using (Sample s = MediaFactory.CreateSample()) {
        int max, actu;
        IntPtr p = b.Lock(out max, out actu);
        System.Buffer.MemoryCopy(nv12, (void*)p, TailleNv12, TailleNv12);
        b.Unlock();
        b.CurrentLength = TailleNv12;
        s.AddBuffer(b);
        s.SampleTime = temps;
        s.SampleDuration = 333333;                          // 30 fps
        temps += 333333;
        mft.ProcessInput(0, s, 0);
      }
      List<byte[]> sortie = new List<byte[]>();
      // Each ProcessOutput call gets a fresh sample and buffer. A false return, meaning the
      // transform wants more input, ends the loop. One input can yield zero, one or several
      // pieces.
      while (true) {
        using (MediaBuffer ob = MediaFactory.CreateMemoryBuffer(tailleSortie))
        using (Sample s = MediaFactory.CreateSample()) {
          s.AddBuffer(ob);
          TOutputDataBuffer[] o = new TOutputDataBuffer[1];
          o[0].DwStreamID = 0;
          o[0].PSample = s;
          TransformProcessOutputStatus st;
          if (!mft.ProcessOutput(TransformProcessOutputFlags.None, o, out st)) break;
          int taille = ob.CurrentLength;
          byte[] brut = new byte[taille];
          int max, actu;
          Marshal.Copy(ob.Lock(out max, out actu), brut, 0, taille);
          ob.Unlock();
          sortie.Add(brut);
        }
      }
      // Null means the encoder is still buffering. A single piece is returned as is, and several
      // pieces are concatenated in order into one array.
      if (sortie.Count == 0) return null;
      if (sortie.Count == 1) return sortie[0];
      int total = 0;
      foreach (byte[] a in sortie) total += a.Length;
      byte[] fusion = new byte[total];
      total = 0;
      foreach (byte[] a in sortie) {
        Buffer.BlockCopy(a, 0, fusion, total, a.Length);
        total += a.Length;
      }
      return fusion;
    }

    public void Dispose() {
      mft.Dispose();
    }
  }

  // AU H.264 -> image NV12 vivante, pas et hauteur codée compris.
  public sealed class DecodeurH264 : IDisposable {
    /// <summary>
    /// The pointer is valid only during the call, because the buffer is unlocked and disposed right
    /// after. The callback must copy whatever it keeps.
    /// </summary>
    public unsafe delegate void Image(byte* nv12, int pas, int hauteurCodee);
    private readonly Transform mft;
    /// <summary>
    /// pas and hCodee describe the current NV12 output, and they change whenever ChoisirSortie
    /// renegotiates.
    /// </summary>
    private int l, h, pas, hCodee, tailleSortie;
    private long temps;

    public DecodeurH264(int largeur, int hauteur) {
      Reglages.DemarrerMf();
      l = largeur;
      h = hauteur;
      mft = new Transform(Reglages.Decodeur);
      // Low latency is requested twice: once as a transform attribute, and once through ICodecAPI,
      // where Poser skips it if the interface is absent.
      mft.Attributes.Set(Reglages.SansDelai, 1);
      Reglages.Poser(Reglages.Api(mft), Reglages.SansDelai, 1u);

      // Only the compressed side is fixed here. The output type is picked from what the decoder
      // offers.
      using (MediaType t = new MediaType()) {
        t.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        t.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
        t.Set(MediaTypeAttributeKeys.FrameSize, Reglages.Paire(l, h));
        t.Set(MediaTypeAttributeKeys.InterlaceMode, (int)VideoInterlaceMode.Progressive);
        mft.SetInputType(0, t, 0);
      }
      ChoisirSortie();
      mft.ProcessMessage(TMessageType.NotifyBeginStreaming, IntPtr.Zero);
      mft.ProcessMessage(TMessageType.NotifyStartOfStream, IntPtr.Zero);
    }

    // On parcourt les types de sortie disponibles jusqu'à tomber sur
    // NV12 ; (pas, hauteurCodee) décrivent la zone valide dans le buffer.
    private void ChoisirSortie() {
      // The first NV12 entry in the decoder's list wins. With a FrameSize of 1920×1088, pas starts
      // at 1920 and hCodee is 1088, which can differ from the height given to the constructor.
      int i = 0;
      MediaType t;
      while (mft.TryGetOutputAvailableType(0, i, out t)) {
        using (t) {
          if (t.Get(MediaTypeAttributeKeys.Subtype) != VideoFormatGuids.NV12) {
            i++;
            continue;
          }
          mft.SetOutputType(0, t, 0);
          long dim = t.Get(MediaTypeAttributeKeys.FrameSize);
          pas = (int)(dim >> 32);
          hCodee = (int)(dim & 0xFFFFFFFFL);
          try {
            int s = t.Get(MediaTypeAttributeKeys.DefaultStride);
            if (s > 0) pas = s;
          } catch (SharpDXException) { }
          TOutputStreamInformation info;
          mft.GetOutputStreamInfo(0, out info);
          // Every buffer holds a whole coded frame at the chosen stride, even if the transform
          // reports less.
          tailleSortie = Math.Max(info.CbSize, pas * hCodee * 3 / 2);
          return;
        }
      }
      throw new InvalidOperationException("Le décodeur vidéo de Windows ne propose pas NV12.");
    }

    // Renvoie le nombre d'images produites.
    public unsafe int Decoder(byte[] donnees, int debut, int longueur, Image image) {
      // longueur bytes of donnees, starting at debut, become one sample with a synthetic time.
      // Then every ready frame is drained. A result of zero is normal while the decoder waits for
      // more data.
      using (MediaBuffer b = MediaFactory.CreateMemoryBuffer(longueur))
      using (Sample s = MediaFactory.CreateSample()) {
        int max, actu;
        IntPtr p = b.Lock(out max, out actu);
        Marshal.Copy(donnees, debut, p, longueur);
        b.Unlock();
        b.CurrentLength = longueur;
        s.AddBuffer(b);
        s.SampleTime = temps;
        s.SampleDuration = 333333;
        temps += 333333;
        mft.ProcessInput(0, s, 0);
      }
      int images = 0;
      while (true) {
        using (MediaBuffer ob = MediaFactory.CreateMemoryBuffer(tailleSortie))
        using (Sample s = MediaFactory.CreateSample()) {
          s.AddBuffer(ob);
          TOutputDataBuffer[] o = new TOutputDataBuffer[1];
          o[0].DwStreamID = 0;
          o[0].PSample = s;
          try {
            TransformProcessOutputStatus st;
            if (!mft.ProcessOutput(TransformProcessOutputFlags.None, o, out st)) break;
          } catch (SharpDXException e) when (e.ResultCode == ResultCode.TransformStreamChange) {
            ChoisirSortie();
            continue;
          }
          int max, actu;
          IntPtr p = ob.Lock(out max, out actu);
          // The buffer is unlocked even if the callback throws, and the exception then leaves
          // Decoder.
          try {
            image((byte*)p, pas, hCodee);
          } finally {
            ob.Unlock();
          }
          images++;
        }
      }
      return images;
    }

    public void Dispose() {
      mft.Dispose();
    }
  }
}
