/*
 * Keeps a Direct3D 11 canvas texture of the remote screen up to date, either from BGRA tiles
 * written straight into it or from NV12 video planes converted to RGB on the GPU, but only where a
 * bitmask marks tiles. Taille must run before Carreau or Video, because it creates the canvas and
 * the tile grid they write through. Presenter fits the canvas into the window and draws it. It
 * copies texel for texel when sizes match, or otherwise runs a horizontal then a vertical cubic
 * pass through an intermediate texture. It then blends the cursor on top and presents the swap
 * chain. Every draw is one four-vertex strip whose corners come from a shared constant buffer, and
 * Lire draws again and copies the back buffer into memory.
 */
using System;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;

namespace Onyx
{
    // La surface Direct3D 11 : toile en carreaux ou en NV12, mise à l'échelle bicubique en deux passes,
    // curseur mélangé par son alpha.
    public sealed class Rendu : IToile, IDisposable
    {
        /// <summary>
        /// One source serves every stage, and each entry point is compiled separately. The vertex
        /// shader needs no vertex buffer: vertex ids 0..3 give corners (0,0), (1,0), (0,1), (1,1),
        /// which are interpolated across the dst clip rectangle and the src rectangle. The directe
        /// and filtre shaders read src as texel coordinates, while video and curseur read it as
        /// 0..1 UVs. The filtre shader resamples one axis (k.w 0 for horizontal, 1 for vertical)
        /// with the a = -0.5 cubic, widens the kernel by f = max(1, k.y) when shrinking, clamps
        /// taps to 0..k.x-1 and divides by the weight sum. For example, 1920 to 960 gives f 2, r 4
        /// and eight taps, while any enlargement uses four.
        /// </summary>
        private const string Nuanceurs = @"
cbuffer P : register(b0) { float4 dst; float4 src; float4 k; };
Texture2D t0 : register(t0); Texture2D t1 : register(t1);
SamplerState lisse : register(s0);
struct V { float4 p : SV_Position; float2 uv : TEXCOORD0; };
V vs(uint id : SV_VertexID) {
  float2 c = float2(id & 1, id >> 1); V o;
  o.p = float4(lerp(dst.xy, dst.zw, c), 0, 1); o.uv = lerp(src.xy, src.zw, c); return o;
}
float4 video(V i) : SV_Target {
  float y = (t0.Sample(lisse, i.uv).r - 16.0 / 255) * 1.16438;
  float2 c = t1.Sample(lisse, i.uv).rg - 128.0 / 255;
  return float4(saturate(float3(y + 1.79274 * c.y, y - 0.21325 * c.x - 0.53291 * c.y, y + 2.11240 * c.x)), 1);
}
float4 directe(V i) : SV_Target { return float4(t0.Load(int3(i.uv, 0)).rgb, 1); }
float4 curseur(V i) : SV_Target { return t0.Sample(lisse, i.uv); }
float cubique(float x) { x = abs(x); return x < 1 ? (1.5 * x - 2.5) * x * x + 1 : x < 2 ? ((-0.5 * x + 2.5) * x - 4) * x + 2 : 0; }
float4 filtre(V i) : SV_Target {
  bool h = k.w < 0.5; float pos = h ? i.uv.x : i.uv.y; int autre = (int)(h ? i.uv.y : i.uv.x);
  float f = max(1, k.y); int r = (int)ceil(2 * f); float c0 = floor(pos - 0.5);
  float3 s = 0; float w = 0;
  [loop] for (int n = 1 - r; n <= r; n++) {
    float t = c0 + n; float p = cubique((t + 0.5 - pos) / f); int q = (int)clamp(t, 0, k.x - 1);
    s += t0.Load(int3(h ? q : autre, h ? autre : q, 0)).rgb * p; w += p;
  }
  return float4(saturate(s / w), 1);
}";
        /// <summary>
        /// The device is hardware or WARP, and every call goes through its immediate context, cx.
        /// </summary>
        private readonly SharpDX.Direct3D11.Device carte;
        private readonly DeviceContext cx;
        private readonly SwapChain1 chaine;
        private readonly VertexShader vs;
        private readonly PixelShader psVideo, psDirecte, psCurseur, psFiltre;
        private readonly SharpDX.Direct3D11.Buffer constantes;
        private readonly SamplerState lisse;
        private readonly BlendState melange;
        private readonly RasterizerState trace;

        /// <summary>
        /// The canvas is L×H, and plan holds the horizontally scaled picture at Zone.L×H. All of
        /// these are released through Jeter and rebuilt when their size changes.
        /// </summary>
        private Texture2D toile, plan, yTex, uvTex, curseurTex;
        private RenderTargetView toileCible, planCible, fenetre;
        private ShaderResourceView toileVue, planVue, yVue, uvVue, curseurVue;
        /// <summary>
        /// yL and yH are the stride and coded height the NV12 planes were built for, and fenL and
        /// fenH are the swap-chain size, never below 1.
        /// </summary>
        private int L, H, yL, yH, fenL, fenH, planL, planH;
        private Grille grille;

        // réglages par image
        public Rect32 Zone;
        /// <summary>
        /// Placer overwrites Zone on every Presenter call. DecalageX and DecalageY are scroll
        /// fractions from 0 to 1, used only in 1:1 mode on an axis where the canvas is larger than
        /// the window.
        /// </summary>
        public bool TailleReelle; public double DecalageX, DecalageY;
        /// <summary>
        /// The cursor position is a fraction of the displayed picture, so 0.5 puts the cursor at
        /// the centre of Zone.
        /// </summary>
        public bool MontrerCurseur; public double CurseurX, CurseurY;
        /// <summary>
        /// This is the last shape given to Curseur, and the cursor is drawn only once both it and
        /// its view exist.
        /// </summary>
        private FormeCurseur forme;

        /// <summary>
        /// This is true only when the hardware device was created; when it is false, the WARP
        /// software device renders everything.
        /// </summary>
        public bool Materiel { get; }

        #region init
        public unsafe Rendu(IntPtr hwnd, int l, int h)
        {
            try
            {
                carte = new SharpDX.Direct3D11.Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport);
                Materiel = true;
            }
            catch (SharpDXException)
            {
                carte = new SharpDX.Direct3D11.Device(DriverType.Warp, DeviceCreationFlags.BgraSupport);   // pas de GPU : le WARP rend à la place
            }
            cx = carte.ImmediateContext;
            // The window size is clamped to at least 1, as Redimensionner also does.
            fenL = Math.Max(1, l); fenH = Math.Max(1, h);

            using (SharpDX.DXGI.Device1 d1 = carte.QueryInterface<SharpDX.DXGI.Device1>())
            using (var adapteur = d1.Adapter)
            using (var fab = adapteur.GetParent<Factory2>())
            {
                // Letting at most one frame queue ahead of the GPU keeps the delay between Present
                // and display short.
                d1.MaximumFrameLatency = 1;
                // Scaling.None keeps DXGI from stretching the buffer to the window, which is why
                // Redimensionner resizes the buffers to match the client area.
                var desc = new SwapChainDescription1
                {
                    Width = fenL, Height = fenH, Format = Format.B8G8R8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0), Usage = Usage.RenderTargetOutput,
                    BufferCount = 2, SwapEffect = SwapEffect.FlipDiscard,
                    Scaling = Scaling.None, AlphaMode = AlphaMode.Ignore       // opaque
                };
                chaine = new SwapChain1(fab, carte, hwnd, ref desc);
                // IgnoreAll keeps DXGI from acting on the window's messages itself, such as
                // Alt+Enter.
                fab.MakeWindowAssociation(hwnd, WindowAssociationFlags.IgnoreAll);
            }

            // A compile error in any entry point throws from the constructor, so no half-built
            // instance is returned.
            vs = new VertexShader(carte, Compiler("vs", "vs_4_0"));
            psVideo = new PixelShader(carte, Compiler("video", "ps_4_0"));
            psDirecte = new PixelShader(carte, Compiler("directe", "ps_4_0"));
            psCurseur = new PixelShader(carte, Compiler("curseur", "ps_4_0"));
            psFiltre = new PixelShader(carte, Compiler("filtre", "ps_4_0"));
            // The buffer holds one Parametres of three float4, or 48 bytes, matching cbuffer P. It
            // is rewritten before every draw by Dessiner.
            constantes = new SharpDX.Direct3D11.Buffer(carte, System.Runtime.InteropServices.Marshal.SizeOf(typeof(Parametres)), ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            // The video and curseur shaders sample through this linear clamp sampler, while
            // directe and filtre use Load and ignore it.
            lisse = new SamplerState(carte, new SamplerStateDescription
            {
                Filter = Filter.MinMagMipLinear,
                AddressU = TextureAddressMode.Clamp,
                AddressV = TextureAddressMode.Clamp,
                AddressW = TextureAddressMode.Clamp,
                MaximumLod = float.MaxValue
            });
            var bd = BlendStateDescription.Default();
            // The resulting colour is source × source alpha + destination × (1 − source alpha),
            // and alpha is taken from the source; only the cursor draw enables this blend.
            bd.RenderTarget[0] = new RenderTargetBlendDescription(true, BlendOption.SourceAlpha, BlendOption.InverseSourceAlpha, BlendOperation.Add, BlendOption.One, BlendOption.Zero, BlendOperation.Add, ColorWriteMaskFlags.All);
            melange = new BlendState(carte, bd);

            // Topology, vertex shader, constant buffers and sampler are set once here. Later code
            // only switches pixel shader, targets, views, viewport and blend state.
            cx.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleStrip;
            cx.VertexShader.Set(vs);
            cx.VertexShader.SetConstantBuffer(0, constantes);
            cx.PixelShader.SetConstantBuffer(0, constantes);
            cx.PixelShader.SetSampler(0, lisse);
            // Culling is off, so the quad is drawn whatever its winding turns out to be after the
            // y flip in Dessiner.
            cx.Rasterizer.State = trace = new RasterizerState(carte, new RasterizerStateDescription
            { FillMode = FillMode.Solid, CullMode = CullMode.None, IsDepthClipEnabled = true });
        }

        // Compilation des nuanceurs par d3dcompiler_47.
        [DllImport("d3dcompiler_47.dll")]
        private static extern int D3DCompile(byte[] s, IntPtr n, [MarshalAs(UnmanagedType.LPStr)] string nom,
            IntPtr def, IntPtr inc, [MarshalAs(UnmanagedType.LPStr)] string entree,
            [MarshalAs(UnmanagedType.LPStr)] string cible, int o1, int o2, out IntPtr code, out IntPtr erreurs);

        /// <summary>
        /// This returns the bytecode for one entry point. On failure it throws with the compiler's
        /// message, or with the HRESULT in hex when no message blob exists.
        /// </summary>
        private static byte[] Compiler(string entree, string profil)
        {
            var src = System.Text.Encoding.ASCII.GetBytes(Nuanceurs);
            int hr = D3DCompile(src, (IntPtr)src.Length, null, IntPtr.Zero, IntPtr.Zero, entree, profil, 1 << 15, 0, out IntPtr code, out IntPtr erreurs);
            // The message blob, warnings included, is released here.
            using (var avis = erreurs == IntPtr.Zero ? null : new Blob(erreurs))
            if (hr < 0)
            {
                string msg = avis == null ? hr.ToString("x") : avis.Texte();
                throw new InvalidOperationException("Nuanceur " + entree + " : " + msg);
            }
            // The blob is released once its bytes are copied into a managed array.
            using (var b = new Blob(code)) return b.Octets();
        }

        // ID3DBlob lu directement par sa table de méthodes.
        private sealed class Blob : ComObject
        {
            public Blob(IntPtr p) : base(p) { }
            /// <summary>
            /// Calls method slot i of the COM object by reading the object's method-table pointer,
            /// taking entry i and invoking it with the object as its only argument. After
            /// IUnknown's three slots, slots 3 and 4 are GetBufferPointer and GetBufferSize.
            /// </summary>
            private IntPtr Appel(int i)
            {
                var f = (Methode)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(NativePointer), i * IntPtr.Size), typeof(Methode));
                return f(NativePointer);
            }
            private delegate IntPtr Methode(IntPtr soi);
            /// <summary>
            /// Reads the size first, then copies that many bytes from the buffer pointer.
            /// </summary>
            public byte[] Octets() { var o = new byte[(int)Appel(4)]; Marshal.Copy(Appel(3), o, 0, o.Length); return o; }
            public string Texte() { return System.Text.Encoding.ASCII.GetString(Octets()); }
        }

        /// <summary>
        /// The field order matches cbuffer P. Dst is the clip rectangle, Src the source rectangle,
        /// and K holds the filter's source size, scale ratio and axis in x, y and w.
        /// </summary>
        private struct Parametres
        {
            public RawVector4 Dst;
            public RawVector4 Src;
            public RawVector4 K;
        }
        #endregion

        #region la toile
        /// <summary>
        /// Replacing the canvas clears it to dark grey, so earlier tiles are gone until they are
        /// sent again.
        /// </summary>
        public void Taille(int l, int h)
        {
            L = l; H = h; grille = new Grille(l, h);
            Jeter(ref toile); Jeter(ref toileCible); Jeter(ref toileVue);
            toile = new Texture2D(carte, new Texture2DDescription
            {
                Width = l, Height = h, MipLevels = 1, ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget
            });
            toileCible = new RenderTargetView(carte, toile);
            toileVue = new ShaderResourceView(carte, toile);
            cx.ClearRenderTargetView(toileCible, new RawColor4(0.04f, 0.04f, 0.047f, 1));
        }

        /// <summary>
        /// Source rows are 256 bytes apart (64 pixels × 4) whatever the tile's width. The check
        /// requires (h−1)·256 + l·4 bytes, computed in long: a full 64×64 tile needs 16384 bytes,
        /// and a 20-wide edge tile of 64 rows needs 16208. Null always throws, and an empty tile
        /// skips the length check.
        /// </summary>
        public unsafe void Carreau(int i, byte[] bgra)
        {
            grille.Rect(i, out int x, out int y, out int l, out int h);
            if (bgra == null || (l > 0 && h > 0 && bgra.Length < (long)(h - 1) * 256 + (long)l * 4))
                throw new ArgumentException("Carreau " + i + " : données trop courtes", nameof(bgra));
            fixed (byte* p = bgra)
                cx.UpdateSubresource(new DataBox((IntPtr)p, 256, 0), toile, 0,
                    new ResourceRegion(x, y, 0, x + l, y + h, 1));
        }

        // YUV -> RGB (BT.709 limité) dessiné sur la toile.
        // Seuls les carreaux marqués dans le masque sont dessinés, par suites contiguës sur une ligne.
        public unsafe void Video(byte* nv12, int pas, int hauteurCodee, int vl, int vh, byte[] message, int masque)
        {
            // The planes are rebuilt only when the stride or coded height changes, and otherwise
            // reused with their contents replaced. Luma is pas×hauteurCodee R8, and chroma is half
            // that in each direction as R8G8, where one texel is an interleaved U,V pair. Both
            // planes are therefore pas bytes per row.
            if (yTex == null || yL != pas || yH != hauteurCodee)
            {
                Jeter(ref yTex); Jeter(ref uvTex); Jeter(ref yVue); Jeter(ref uvVue);
                yL = pas; yH = hauteurCodee;
                yTex = new Texture2D(carte, Plan(pas, hauteurCodee, Format.R8_UNorm));
                uvTex = new Texture2D(carte, Plan(pas / 2, hauteurCodee / 2, Format.R8G8_UNorm));
                yVue = new ShaderResourceView(carte, yTex);
                uvVue = new ShaderResourceView(carte, uvTex);
            }
            Verser(yTex, nv12, pas, hauteurCodee);
            // The chroma plane starts right after pas × hauteurCodee luma bytes and has half as
            // many rows.
            Verser(uvTex, nv12 + (long)pas * hauteurCodee, pas, hauteurCodee / 2);

            // D3D11 refuse de lier une texture comme cible tant qu'une vue la tient en entrée.
            cx.PixelShader.SetShaderResource(0, null);
            // With blending off and the viewport covering the whole canvas, Dessiner's coordinates
            // here are canvas pixels.
            cx.OutputMerger.SetRenderTargets(toileCible);
            cx.OutputMerger.SetBlendState(null);
            cx.Rasterizer.SetViewport(0, 0, L, H, 0, 1);
            cx.PixelShader.Set(psVideo);
            cx.PixelShader.SetShaderResources(0, new[] { yVue, uvVue });

            // This is the number of canvas pixels per video pixel, rounded and at least 1. A
            // canvas 1920 wide with 960-wide video gives 2.
            double echelle = Math.Max(1, Math.Round((double)L / vl));
            // Tile (li, co) has bit index li·Colonnes + co, stored in byte masque + index/8 of
            // message at bit index%8, counting from the lowest bit.
            for (int li = 0; li < grille.Lignes; li++)
                for (int co = 0; co < grille.Colonnes; co++)
                {
                    // The while loop extends debut over set bits so that adjacent marked tiles
                    // become one draw. The for loop's co++ then skips the clear bit that stopped
                    // it. For example, columns 3..5 set in row 2 draw x 192..384 and y 128..192,
                    // clipped to the canvas.
                    int debut = co;
                    while (co < grille.Colonnes && ((message[masque + ((li * grille.Colonnes + co) >> 3)] >> ((li * grille.Colonnes + co) & 7)) & 1) != 0) co++;
                    if (co == debut) continue;
                    int gauche = debut * Grille.T, droite = Math.Min(L, co * Grille.T);
                    int haut = li * Grille.T, bas = Math.Min(H, haut + Grille.T);
                    // Canvas pixels are divided by echelle to get video pixels, then by the stride
                    // and coded height, which are the planes' real size, to get UVs. x 128 with
                    // echelle 1 and pas 2048 gives u 0.0625.
                    Dessiner(gauche, haut, droite, bas, L, H,
                        new RawVector4((float)(gauche / echelle / pas), (float)(haut / echelle / hauteurCodee), (float)(droite / echelle / pas), (float)(bas / echelle / hauteurCodee)),
                        new RawVector4());
                }

            // Both slots are cleared because slot 1 is not reset by any other draw.
            cx.PixelShader.SetShaderResources(0, new ShaderResourceView[2]);
        }

        /// <summary>
        /// This describes a CPU-writable texture for one NV12 plane, which Verser rewrites each
        /// frame.
        /// </summary>
        private static Texture2DDescription Plan(int l, int h, Format f)
        {
            return new Texture2DDescription
            {
                Width = l, Height = h, MipLevels = 1, ArraySize = 1, Format = f,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Dynamic, CpuAccessFlags = CpuAccessFlags.Write, BindFlags = BindFlags.ShaderResource
            };
        }

        /// <summary>
        /// Copies lignes rows of pas bytes into t. A discard map gives fresh memory, so when its
        /// row pitch equals pas one copy suffices. Otherwise the copy goes row by row: pas 1920
        /// into a 2048 pitch copies 1920 bytes and skips 128 per row.
        /// </summary>
        private unsafe void Verser(Texture2D t, byte* src, int pas, int lignes)
        {
            DataBox db = cx.MapSubresource(t, 0, MapMode.WriteDiscard, SharpDX.Direct3D11.MapFlags.None);
            if (db.RowPitch == pas)
                System.Buffer.MemoryCopy(src, (void*)db.DataPointer, (long)pas * lignes, (long)pas * lignes);
            else
                for (int y = 0; y < lignes; y++)
                    System.Buffer.MemoryCopy(src + (long)y * pas, (byte*)db.DataPointer + (long)y * db.RowPitch, pas, pas);
            cx.UnmapSubresource(t, 0);
        }

        // x0..y1 en pixels de la vue ; vueL/vueH la taille de la vue qui reçoit.
        // src : rectangle de la source, en texels ou en UV selon le nuanceur ; k : paramètres du filtre.
        private void Dessiner(double x0, double y0, double x1, double y1, double vueL, double vueH, RawVector4 src, RawVector4 k)
        {
            // A pixel maps to clip space as x/vueL·2−1 and 1−y/vueH·2, since clip y grows upward.
            // In a 1920×1080 view, (0,0) becomes (−1,1) and (1920,1080) becomes (1,−1), so vueL
            // and vueH must equal the caller's viewport.
            var p = new Parametres
            {
                Dst = new RawVector4((float)(x0 / vueL * 2 - 1), (float)(1 - y0 / vueH * 2), (float)(x1 / vueL * 2 - 1), (float)(1 - y1 / vueH * 2)),
                Src = src, K = k
            };
            cx.UpdateSubresource(ref p, constantes);
            // Four vertex ids form the quad, with no vertex buffer or input layout.
            cx.Draw(4, 0);
        }

        /// <summary>
        /// Nothing happens when the clamped size is unchanged; otherwise the swap-chain buffers
        /// follow the client area.
        /// </summary>
        public void Redimensionner(int l, int h)
        {
            l = Math.Max(1, l); h = Math.Max(1, h);
            if (l == fenL && h == fenH) return;
            fenL = l; fenH = h;
            // ResizeBuffers fails while any view on a back buffer is alive, so the target is
            // unbound and fenetre released first; Presenter recreates the view. A count of 0 and
            // Format.Unknown keep the existing buffer count and format.
            cx.OutputMerger.SetRenderTargets((RenderTargetView)null);
            Jeter(ref fenetre);
            chaine.ResizeBuffers(0, l, h, Format.Unknown, SwapChainFlags.None);
        }

        /// <summary>
        /// f.Pixels is BGRA with L·4 bytes per row. The texture is immutable, so every shape change
        /// creates a new texture.
        /// </summary>
        public void Curseur(FormeCurseur f)
        {
            forme = f;
            Jeter(ref curseurTex); Jeter(ref curseurVue);
            unsafe
            {
                fixed (byte* px = f.Pixels)
                    curseurTex = new Texture2D(carte, new Texture2DDescription
                    {
                        Width = f.L, Height = f.H, MipLevels = 1, ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
                        SampleDescription = new SampleDescription(1, 0), BindFlags = BindFlags.ShaderResource,
                        Usage = ResourceUsage.Immutable
                    }, new DataRectangle((IntPtr)px, f.L * 4));
            }
            curseurVue = new ShaderResourceView(carte, curseurTex);
        }

        /// <summary>
        /// This does nothing; Presenter both draws and shows each frame.
        /// </summary>
        public void Montrer() { }

        // Fond uni, puis la toile (directe ou en deux passes filtrées), puis le curseur.
        // With montrer false the frame stays in the back buffer, unpresented.
        public void Presenter(bool montrer = true)
        {
            // The back-buffer view is created lazily, after construction or after Redimensionner
            // or Lire released it.
            if (fenetre == null)
                using (var tampon = chaine.GetBackBuffer<Texture2D>(0))
                    fenetre = new RenderTargetView(carte, tampon);

            cx.OutputMerger.SetBlendState(null);
            cx.OutputMerger.SetRenderTargets(fenetre);
            // The clear colour fills the bars around Zone.
            cx.ClearRenderTargetView(fenetre, new RawColor4(0.0196f, 0.0196f, 0.0235f, 1));

            if (toile != null)
            {
                // Zone is recomputed from the current window and canvas sizes on every frame.
                Placer();
                if (Zone.L == L && Zone.H == H)   // taille exacte : dessin direct, net
                    Passe(fenetre, fenL, fenH, psDirecte, toileVue, Zone.G, Zone.Ht, Zone.D, Zone.B, new RawVector4(0, 0, L, H));
                else
                {
                    // mise à l'échelle séparable : horizontale vers le plan, puis verticale vers la fenêtre
                    if (plan == null || planL != Zone.L || planH != H)
                    {
                        // plan is rebuilt only when Zone's width or the canvas height changes.
                        Jeter(ref plan); Jeter(ref planCible); Jeter(ref planVue);
                        planL = Zone.L; planH = H;
                        plan = new Texture2D(carte, new Texture2DDescription
                        {
                            Width = planL, Height = planH, MipLevels = 1, ArraySize = 1, Format = Format.R8G8B8A8_UNorm,
                            SampleDescription = new SampleDescription(1, 0),
                            BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget
                        });
                        planCible = new RenderTargetView(carte, plan);
                        planVue = new ShaderResourceView(carte, plan);
                    }
                    // The horizontal pass resamples every canvas row to Zone.L pixels. For a
                    // 1920×1080 canvas in a 1280×720 window, plan is 1280×1080 and f is 1.5,
                    // giving six taps.
                    Passe(planCible, planL, planH, psFiltre, toileVue, 0, 0, planL, planH, new RawVector4(0, 0, L, H), new RawVector4(L, (float)L / Zone.L, 0, 0));
                    // The vertical pass resamples plan's columns from H rows to Zone.H rows in the
                    // window. When Zone reaches past the window in 1:1 scrolling, the viewport
                    // clips it.
                    Passe(fenetre, fenL, fenH, psFiltre, planVue, Zone.G, Zone.Ht, Zone.D, Zone.B, new RawVector4(0, 0, planL, H), new RawVector4(H, (float)H / Zone.H, 0, 1));
                }

                if (MontrerCurseur && forme != null && curseurVue != null)
                {
                    // ex and ey scale the shape as the canvas is scaled, and shape pixel (forme.X,
                    // forme.Y) lands on the cursor position. For example, with Zone 1280 wide at G
                    // 0, L 1920, CurseurX 0.5 and X 4, ex is 0.667 and x0 = 640 − 2.67 = 637.3.
                    double ex = (double)Zone.L / L, ey = (double)Zone.H / H;
                    double x0 = Zone.G + CurseurX * Zone.L - forme.X * ex;
                    double y0 = Zone.Ht + CurseurY * Zone.H - forme.Y * ey;
                    cx.OutputMerger.SetBlendState(melange);   // alpha du curseur
                    Passe(fenetre, fenL, fenH, psCurseur, curseurVue, x0, y0, x0 + forme.L * ex, y0 + forme.H * ey, new RawVector4(0, 0, 1, 1));
                }
            }
            // A sync interval of 0 presents without waiting for vertical blank.
            if (montrer) chaine.Present(0, PresentFlags.None);
        }

        // La boîte de la vue dans la fenêtre.
        private void Placer()
        {
            if (TailleReelle)   // 1:1 : centrée si elle tient, sinon placée selon le défilement,
            {                  // qui va de 0 à 1 bord à bord
                // If the canvas fits, it is centred: 1600 wide in 1920 gives x 160. Otherwise 2560
                // wide in 1920 with DecalageX 0.5 gives x −320; 0 shows the left edge and 1 the
                // right edge.
                int x = L <= fenL ? (fenL - L) / 2 : -(int)(DecalageX * (L - fenL));
                int y = H <= fenH ? (fenH - H) / 2 : -(int)(DecalageY * (H - fenH));
                Zone = new Rect32 { G = x, Ht = y, D = x + L, B = y + H };
                return;
            }
            // This is the largest aspect-preserving scale that fits both axes, and it can exceed 1
            // and enlarge the picture.
            double s = Math.Min((double)fenL / L, (double)fenH / H);
            if (s > 0.985 && s < 1.015 && L <= fenL && H <= fenH) s = 1;   // à 1,5 % près : échelle 1, net
            // For example, a 1900×1060 canvas in a 1920×1080 window gives s = min(1.0105, 1.0189),
            // which snaps to 1. That yields Zone 1900×1060 at (10,10), which takes Presenter's
            // direct path.
            int l = Math.Max(1, (int)Math.Round(L * s)), h = Math.Max(1, (int)Math.Round(H * s));
            Zone = new Rect32 { G = (fenL - l) / 2, Ht = (fenH - h) / 2, D = (fenL - l) / 2 + l, B = (fenH - h) / 2 + h };
        }

        /// <summary>
        /// Draws once into cible with an l×h viewport and the source in slot 0. The default zero k
        /// is used only by shaders that ignore k.
        /// </summary>
        private void Passe(RenderTargetView cible, int l, int h, PixelShader ps, ShaderResourceView vue,
                           double x0, double y0, double x1, double y1, RawVector4 src, RawVector4 k = new RawVector4())
        {
            cx.PixelShader.SetShaderResource(0, null);      // jamais lié en entrée ET en sortie
            cx.OutputMerger.SetRenderTargets(cible);
            cx.Rasterizer.SetViewport(0, 0, l, h, 0, 1);
            cx.PixelShader.Set(ps);
            cx.PixelShader.SetShaderResource(0, vue);
            Dessiner(x0, y0, x1, y1, l, h, src, k);
            cx.PixelShader.SetShaderResource(0, null);      // et rebindable en cible à la passe suivante
        }
        #endregion

        #region sortie
        /// <summary>
        /// Returns the window image as BGRA, 4 bytes per pixel, rows packed at l·4 with no padding;
        /// l and h are the swap-chain size.
        /// </summary>
        public byte[] Lire(out int l, out int h)
        {
            Presenter();   // la dernière image doit être sur la chaîne

            l = fenL; h = fenH;
            using (var vraie = chaine.GetBackBuffer<Texture2D>(0))
            {
                // A staging texture is the kind the CPU can map for reading, so the back buffer is
                // copied into it.
                var tampon = new Texture2D(carte, new Texture2DDescription
                {
                    Width = l, Height = h, MipLevels = 1, ArraySize = 1, Format = Format.B8G8R8A8_UNorm,
                    SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Staging, CpuAccessFlags = CpuAccessFlags.Read
                });
                try
                {
                    // The current view is released and Presenter runs again, drawing the frame
                    // through a newly made view on the back buffer without presenting it: after
                    // Present, a flip-discard back buffer holds nothing defined to copy.
                    var ancien = fenetre; fenetre = null; ancien.Dispose();
                    Presenter(false);
                    cx.CopyResource(vraie, tampon);
                    var db = cx.MapSubresource(tampon, 0, MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
                    var sortie = new byte[l * h * 4];
                    // Rows are copied one at a time because the mapped RowPitch can exceed l·4.
                    for (int y = 0; y < h; y++) Marshal.Copy(db.DataPointer + y * db.RowPitch, sortie, y * l * 4, l * 4);
                    cx.UnmapSubresource(tampon, 0);
                    return sortie;
                }
                finally { if (tampon != null) tampon.Dispose(); }
            }
        }
        #endregion

        /// <summary>
        /// Disposes the object and sets the field to null, so later null checks rebuild it.
        /// </summary>
        private static void Jeter<T>(ref T o) where T : class, IDisposable
        {
            if (o != null) o.Dispose();
            o = null;
        }

        public void Dispose()
        {
            // ClearState unbinds everything from the pipeline before release. Views and textures
            // go first, then shaders and states, then swap chain, context and device last, and
            // null entries are skipped.
            cx.ClearState();
            foreach (IDisposable o in new IDisposable[]
            {
                toile, plan, yTex, uvTex, curseurTex, toileCible, planCible, fenetre,
                toileVue, planVue, yVue, uvVue, curseurVue, vs, psVideo, psDirecte, psCurseur, psFiltre,
                constantes, lisse, melange, trace, chaine, cx, carte
            })
                if (o != null) o.Dispose();
        }
    }
}
