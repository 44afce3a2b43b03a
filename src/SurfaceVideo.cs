/*
 * Shows the remote screen in a native child window inside WPF and turns local mouse input into
 * messages for the station. Recevoir puts incoming messages in a blocking queue, and a dedicated
 * "rendu" thread runs Boucle, which calls Dessiner to build a Rendu and a Recepteur, replay the
 * last full screen, decode each message, acknowledge finished frames and present whenever the
 * queue is empty. The window thread runs WndProc: it maps pointer positions to 16-bit fractions of
 * the drawn zone, throttles moves, tracks held buttons and raises Envoi. The two threads share the
 * size, the view offset, the remote cursor state and cursor handles, and a window-thread redraw is
 * requested by queueing the Redessiner marker.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Onyx {
  /// <summary>Une fenêtre Win32 que Direct3D présente lui-même. WPF garde les commandes, le texte et le
  /// curseur, mais ne repasse plus chaque image par des bitmaps mis à jour un par un.</summary>
  public sealed class SurfaceVideo : System.Windows.Interop.HwndHost {
    const string Classe = "OnyxSurface";
    /// <summary>
    /// The window class is registered once per process and shared by every instance.
    /// </summary>
    static ushort classe;
    static Procedure procedure;
    IntPtr hwnd;
    Thread fil;
    Rendu rendu;
    Recepteur recepteur;
    volatile int l, h;
    /// <summary>
    /// A marker compared by reference in Dessiner, never decoded as a message.
    /// </summary>
    static readonly byte[] Redessiner = new byte[1];
    static readonly byte[] Reouvrir = { 255 };
    /// <summary>
    /// Counts render failures; past five, Boucle gives up and raises Panne.
    /// </summary>
    volatile int redessins;
    volatile bool ferme;
    IntPtr curseurDistant, curseurAncien;
    /// <summary>
    /// True while a throttled position waits for the timer.
    /// </summary>
    bool enAttente;
    int attenteX, attenteY;
    /// <summary>
    /// Bit b is set while button b (0 to 4) is held.
    /// </summary>
    int boutons;
    double distantX, distantY;
    bool distantVisible;
    public bool SansControle;
    int images;
    long debutCompte;
    /// <summary>
    /// Pending redraw requests; only the one taking it from 0 to 1 queues the marker.
    /// </summary>
    int demandes;
    public int ImagesParSeconde { get; private set; }
    public bool Materiel => rendu?.Materiel ?? false;

    /// <summary>Les images ne passent pas par le fil de la fenêtre. Un affichage bloqué ne doit pas mettre
    /// le curseur ni la boucle Win32 en attente.</summary>
    readonly BlockingCollection<byte[]> file = new BlockingCollection<byte[]>();
    readonly Stopwatch montre = Stopwatch.StartNew();
    bool tailleReelle;
    /// <summary>
    /// Starting values far in the past let the first move go out at once and allow the remote
    /// cursor to show from the start.
    /// </summary>
    long dernierEnvoi = -100;
    double localX = -1, localY = -1;
    long derniereSouris = -10000, dernierDistant = -10000;
    /// <summary>Le dernier fond reçu : un nouveau récepteur a besoin d'une image pleine.</summary>
    byte[] dernierEcran;
    double vueX, vueY;
    public event Action<byte[]> Envoi;
    public event Action<string> Panne;
    public event Action<bool> Focalisee;
    public event Action<int> SourisA;   // ordonnée de la souris dans la fenêtre

    protected override System.Runtime.InteropServices.HandleRef BuildWindowCore(System.Runtime.InteropServices.HandleRef parent) {
      // Zero means the class has not been registered yet.
      if (classe == 0) {
        procedure = DefWindowProc;                              // gardé en champ : le ramasse-miettes ne doit pas le libérer
        var c = new ClasseFenetre {
          Taille = Marshal.SizeOf(typeof(ClasseFenetre)),
          Procedure = Marshal.GetFunctionPointerForDelegate(procedure),
          Instance = GetModuleHandle(null), Nom = Classe,
          Curseur = LoadCursor(IntPtr.Zero, (IntPtr)32512),
        };
        classe = RegisterClassEx(ref c);
      }
      hwnd = CreateWindowEx(0, Classe, "", WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN,
        0, 0, 100, 100, parent.Handle, IntPtr.Zero, GetModuleHandle(null), IntPtr.Zero);
      if (hwnd == IntPtr.Zero) throw new System.ComponentModel.Win32Exception();
      GetClientRect(hwnd, out var r);
      // The initial size; WM_SIZE keeps l and h up to date afterwards.
      l = r.L; h = r.H;

      fil = new Thread(Boucle) { IsBackground = true, Name = "rendu", Priority = ThreadPriority.AboveNormal };
      fil.Start();
      return new System.Runtime.InteropServices.HandleRef(this, hwnd);
    }

    protected override void DestroyWindowCore(System.Runtime.InteropServices.HandleRef h) {
      // ferme is set before the queue is closed, so exceptions thrown during shutdown are not
      // reported; Take then throws, Dessiner returns and Join waits up to 2000 ms.
      ferme = true;
      file.CompleteAdding();
      fil?.Join(2000);
      DestroyWindow(h.Handle);
      // Both cursor handles are destroyed only after the render thread has stopped or the wait has
      // run out.
      FormeCurseur.Detruire(curseurDistant); FormeCurseur.Detruire(curseurAncien);
    }

    /// <summary>
    /// After CompleteAdding, Add throws; messages arriving after close are dropped.
    /// </summary>
    public void Recevoir(byte[] m) { try { file.Add(m); } catch (InvalidOperationException) { } }
    /// <summary>Demande un rendu même quand aucune image n'est arrivée ; une seule demande attend à la fois.</summary>
    void Demander() { if (Interlocked.Increment(ref demandes) == 1) Recevoir(Redessiner); }
    /// <summary>Sans redimensionnement : la souris fait défiler la vue.</summary>
    public bool TailleReelle { get => tailleReelle; set { tailleReelle = value; Demander(); } }

    void Boucle() {
      try {
        // Dessiner returns normally only when the queue is closed; after a SharpDX error, it waits
        // 400 ms, asks for a key frame and builds a new Rendu, rethrowing on the sixth failure.
        while (!ferme) {
          try { Dessiner(); return; }
          catch (SharpDX.SharpDXException e) {
            Journal.Erreur("rendu", e);
            if (ferme || ++redessins > 5) throw;
            Thread.Sleep(400);
            // The new Recepteur has no decoding state yet, so it needs a full image from the
            // station.
            Envoi?.Invoke(Ecrivain.Vide(Msg.ImageCle));
          }
        }
      } catch (Exception e) { if (!ferme) { Journal.Erreur("rendu", e); Panne?.Invoke(e.Message); } }
    }

    void Dessiner() {
      // Both are disposed whenever Dessiner leaves, whether on close or on a render error.
      using var r = rendu = new Rendu(hwnd, l, h);
      using var p = recepteur = new Recepteur(rendu);
      // The last full screen gives the new receiver a base to decode later updates on.
      if (dernierEcran != null) p.Traiter(dernierEcran);
      bool aPresenter = true;
      while (true) {
        // Presenting waits until the queue is empty, so a backlog is drained before the next
        // present; view settings are read from the window thread's fields each time.
        if (file.Count == 0 & aPresenter) {
          r.Redimensionner(l, h);
          r.TailleReelle = tailleReelle;
          r.DecalageX = Math.Max(0, Math.Min(1, vueX)); r.DecalageY = Math.Max(0, Math.Min(1, vueY));
          r.MontrerCurseur = MontrerCurseur();
          r.CurseurX = distantX; r.CurseurY = distantY;
          r.Presenter();
          aPresenter = false;
        }
        byte[] m; try { m = file.Take(); } catch (InvalidOperationException) { return; }
        // Resetting the count lets the next Demander queue a new marker.
        if (m == Redessiner) { Interlocked.Exchange(ref demandes, 0); aPresenter = true; continue; }
        var a = montre.ElapsedMilliseconds;
        try {
          switch ((Msg)m[0]) {
            case Msg.CurseurForme: {
              var f = FormeCurseur.DepuisMessage(m);
              r.Curseur(f);
              var c = f.EnCurseur();
              var v = curseurAncien;
              (curseurDistant, curseurAncien) = (c, curseurDistant);
              FormeCurseur.Detruire(v);
              // The cursor is set on the window thread, which handles WM_CURSEUR.
              PostMessage(hwnd, WM_CURSEUR, IntPtr.Zero, IntPtr.Zero);
              aPresenter |= r.MontrerCurseur;
              break;
            }
            case Msg.CurseurPos: {
              var l = new Lecteur(m, 1);
              // Positions are 16-bit fractions: 32768 gives 0.5.
              distantX = l.U16() / 65536.0; distantY = l.U16() / 65536.0;
              int etat = l.U8();
              // The cursor counts as visible only when both low bits of the state are set.
              distantVisible = (etat & 3) == 3;
              dernierDistant = montre.ElapsedMilliseconds;
              aPresenter |= MontrerCurseur() || r.MontrerCurseur;  // il se montre sans attendre la prochaine image
              break;
            }
            case Msg.Ecran:
              dernierEcran = m;
              p.Traiter(m);
              aPresenter = true; break;
            default:
              // A non-null result marks a finished frame; its value is acknowledged with the time
              // spent on it, capped at 1000 ms.
              var fin = p.Traiter(m);
              if (fin != null) {
                aPresenter = true;
                images++;
                // Frames are counted over windows of at least one second and published at the end
                // of each.
                if (a - debutCompte >= 1000) { ImagesParSeconde = images; images = 0; debutCompte = a; }
                Envoi?.Invoke(new Ecrivain(Msg.Accuse, 64).U32(fin.Value).U16((int)Math.Min(1000, montre.ElapsedMilliseconds - a)).Fin());
              }
              break;
          }
        } catch (InvalidDataException e) {
          // Undecodable data asks the station for a key frame so decoding can start again from a
          // full image.
          Journal.Erreur("image", e);
          Envoi?.Invoke(Ecrivain.Vide(Msg.ImageCle));
        }
      }
    }

    /// <summary>
    /// The drawn remote cursor shows only when the station reports it visible, the local mouse has
    /// been idle for 600 ms, and either there is no control or the two positions differ by more
    /// than 0.010 in sum: 0.005 + 0.006 = 0.011 shows it.
    /// </summary>
    bool MontrerCurseur() {
      if (!distantVisible) return false;           // le poste n'a pas de curseur à envoyer
      if (montre.ElapsedMilliseconds - derniereSouris < 600) return false;
      return SansControle || Math.Abs(distantX - localX) + Math.Abs(distantY - localY) > 0.010;
    }

    protected override IntPtr WndProc(IntPtr hwnd, int msg, IntPtr w, IntPtr lp, ref bool handled) {
      // Signed 16-bit halves of lParam, so positions left of or above the window come out negative
      // while the mouse is captured.
      int x = unchecked((short)(long)lp), y = unchecked((short)((long)lp >> 16));
      switch (msg) {
        case WM_SIZE:
          // Width and height are read as unsigned halves.
          l = unchecked((int)((long)lp & 0xFFFF)); h = unchecked((int)((long)lp >> 16 & 0xFFFF));
          Demander();
          break;
        case WM_PAINT: Demander(); break;
        // Erasing is skipped because every present covers the whole client area.
        case WM_ERASEBKGND: handled = true; return (IntPtr)1;
        // A click that activates the window also gives it the keyboard.
        case WM_MOUSEACTIVATE: SetFocus(hwnd); handled = true; return (IntPtr)MA_ACTIVATE;
        case WM_SETFOCUS: Focalisee?.Invoke(true); break;
        case WM_KILLFOCUS:
          Focalisee?.Invoke(false);
          // Held buttons are let go there too, at the pointer's place, as a button-up would.
          if (boutons != 0 && GetCursorPos(out var ici) && ScreenToClient(hwnd, ref ici))
            for (int b = 0; b < 5; b++) if ((boutons & 1 << b) != 0) Bouton(b, false, ici.X, ici.Y);
          if (boutons != 0) { boutons = 0; ReleaseCapture(); }   // sinon des boutons restent enfoncés là-bas
          break;
        case WM_SETCURSOR:
        case WM_CURSEUR:
          // The posted message applies the cursor only when the pointer is over this window;
          // WM_SETCURSOR always does.
          if (msg != WM_CURSEUR || GetCursorPos(out var pt) && WindowFromPoint(pt) == hwnd) {
            // Without control, or before any remote shape arrives, the default handling picks the
            // cursor.
            if (!SansControle && curseurDistant != IntPtr.Zero) { SetCursor(curseurDistant); handled = true; return (IntPtr)1; }
          }
          break;
        case WM_TIMER:
          // The timer is one-shot: it is killed at once and sends the last stored position.
          KillTimer(hwnd, (IntPtr)1);
          if (enAttente) EnvoyerPosition(attenteX, attenteY);
          handled = true;
          break;
        case WM_MOUSEMOVE: Bouger(x, y); handled = true; break;
        case WM_LBUTTONDOWN: Bouton(0, true, x, y); handled = true; break;
        case WM_LBUTTONUP: Bouton(0, false, x, y); handled = true; break;
        case WM_RBUTTONDOWN: Bouton(1, true, x, y); handled = true; break;
        case WM_RBUTTONUP: Bouton(1, false, x, y); handled = true; break;
        case WM_MBUTTONDOWN: Bouton(2, true, x, y); handled = true; break;
        case WM_MBUTTONUP: Bouton(2, false, x, y); handled = true; break;
        // The high word of wParam is 1 for button 3; any other value gives button 4.
        case WM_XBUTTONDOWN: Bouton((int)(long)w >> 16 == 1 ? 3 : 4, true, x, y); handled = true; return (IntPtr)1;
        case WM_XBUTTONUP: Bouton((int)(long)w >> 16 == 1 ? 3 : 4, false, x, y); handled = true; return (IntPtr)1;
        // Signed wheel delta from the high word of wParam, sent unchanged.
        case WM_MOUSEWHEEL: Rouler(unchecked((short)((long)w >> 16)), 0); handled = true; break;
        case WM_MOUSEHWHEEL: Rouler(0, unchecked((short)((long)w >> 16))); handled = true; return (IntPtr)1;
      }
      return base.WndProc(hwnd, msg, w, lp, ref handled);
    }

    bool Traduire(int x, int y, out int rx, out int ry) {
      rx = ry = 0;
      var z = rendu?.Zone ?? default;
      if (z.L <= 0 || z.H <= 0) return false;
      // With zone left 100 and width 800, x = 500 gives 400.5 / 800 = 0.500625, and rx = 32808;
      // the upper clamp keeps rx at 65535 or less.
      localX = Math.Max(0, Math.Min(1.0 - 1e-5, (x - z.G + 0.5) / z.L));
      localY = Math.Max(0, Math.Min(1.0 - 1e-5, (y - z.Ht + 0.5) / z.H));
      rx = (int)(localX * 65536.0); ry = (int)(localY * 65536.0);
      return true;
    }

    void Bouger(int x, int y) {
      SourisA?.Invoke(y);
      if (tailleReelle) {
        // Real-size scrolling keeps a 40-pixel margin on each side: with l = 1000, x = 520 gives
        // 480 / 920 ≈ 0.52; the view moves only when the change exceeds 0.001.
        double px = Math.Max(0, Math.Min(1, (x - 40.0) / Math.Max(1, l - 80)));
        double py = Math.Max(0, Math.Min(1, (y - 40.0) / Math.Max(1, h - 80)));
        if (Math.Abs(px - vueX) + Math.Abs(py - vueY) > 0.001) { vueX = px; vueY = py; Demander(); }
      }
      if (SansControle) return;
      // Moves go out at most once every 8 ms; a faster move is stored and sent by a 10 ms timer.
      bool pousse = montre.ElapsedMilliseconds - dernierEnvoi >= 8;
      if (pousse) EnvoyerPosition(x, y);
      else { attenteX = x; attenteY = y;
        // La dernière position part quand même : le pointeur qui s'arrête arrive à sa place.
        if (!enAttente) { enAttente = true; SetTimer(hwnd, (IntPtr)1, 10, IntPtr.Zero); }
      }
    }

    void EnvoyerPosition(int x, int y) {
      enAttente = false;
      // Before the renderer has a zone, nothing is sent and the timestamps stay as they were.
      if (!Traduire(x, y, out int rx, out int ry)) return;
      long t = montre.ElapsedMilliseconds;
      dernierEnvoi = t; derniereSouris = t;
      Envoi?.Invoke(new Ecrivain(Msg.SourisPos, 4).U16(rx).U16(ry).Fin());
    }

    void Bouton(int b, bool enfonce, int x, int y) {
      if (enfonce) {
        SetFocus(hwnd);                  // un clic donne le clavier à la fenêtre
        // Capture starts with the first held button, so release events arrive even outside the
        // window.
        if (boutons == 0) SetCapture(hwnd);
        boutons |= 1 << b;
      } else {
        // A release for a button not held is ignored.
        if ((boutons & (1 << b)) == 0) return;
        boutons &= ~(1 << b);
        if (boutons == 0) ReleaseCapture();
      }
      // Held buttons and capture are tracked even without control, so capture is always released.
      if (SansControle || !Traduire(x, y, out int rx, out int ry)) return;
      // A click also cancels a pending move and marks recent local mouse use, which hides the
      // drawn remote cursor.
      enAttente = false; derniereSouris = montre.ElapsedMilliseconds;
      Envoi?.Invoke(new Ecrivain(Msg.SourisBouton, 6).U8(b).U8(enfonce ? 1 : 0).U16(rx).U16(ry).Fin());
    }

    void Rouler(int v, int hz) {
      // Wheel steps are not throttled.
      if (!SansControle) Envoi?.Invoke(new Ecrivain(Msg.Molette, 4).U16(v).U16(hz).Fin());
    }

    public void Prendre() => SetFocus(hwnd);
    public bool ALeFocus => GetFocus() == hwnd;

    const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPSIBLINGS = 0x04000000, WS_CLIPCHILDREN = 0x02000000;
    const int WM_SIZE = 0x0005, WM_SETFOCUS = 0x0007, WM_KILLFOCUS = 0x0008, WM_PAINT = 0x000F, WM_ERASEBKGND = 0x0014,
      WM_SETCURSOR = 0x0020, WM_MOUSEACTIVATE = 0x0021, WM_TIMER = 0x0113, WM_MOUSEMOVE = 0x0200,
      WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205,
      WM_MBUTTONDOWN = 0x0207, WM_MBUTTONUP = 0x0208, WM_MOUSEWHEEL = 0x020A, WM_XBUTTONDOWN = 0x020B,
      WM_XBUTTONUP = 0x020C, WM_MOUSEHWHEEL = 0x020E, WM_CURSEUR = 0x8001, MA_ACTIVATE = 1;

    // Win32; pas de LayoutKind.Explicit avec une chaîne -> crash au chargement.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ClasseFenetre {
      public int Taille, Style;
      public IntPtr Procedure;
      public int A, B;
      public IntPtr Instance, Icone, Curseur, Fond;
      public string Menu, Nom;
      public IntPtr PetiteIcone;
    }
    delegate IntPtr Procedure(IntPtr f, int m, IntPtr w, IntPtr l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern ushort RegisterClassEx(ref ClasseFenetre c);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern IntPtr CreateWindowEx(int ex, string c, string t, int s, int x, int y, int l, int h,
      IntPtr p, IntPtr m, IntPtr i, IntPtr d);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr DefWindowProc(IntPtr f, int m, IntPtr w, IntPtr l);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string n);
    [DllImport("user32.dll")] static extern IntPtr LoadCursor(IntPtr i, IntPtr n);
    [DllImport("user32.dll")] static extern bool DestroyWindow(IntPtr f);
    [DllImport("user32.dll")] static extern bool GetClientRect(IntPtr f, out Rect32 r);
    [DllImport("user32.dll")] static extern IntPtr SetFocus(IntPtr f);
    [DllImport("user32.dll")] static extern IntPtr GetFocus();
    [DllImport("user32.dll")] static extern IntPtr SetCapture(IntPtr f);
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SetCursor(IntPtr c);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out Point32 p);
    [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(Point32 p);
    [DllImport("user32.dll")] static extern bool ScreenToClient(IntPtr f, ref Point32 p);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr f, int m, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern IntPtr SetTimer(IntPtr f, IntPtr id, int ms, IntPtr p);
    [DllImport("user32.dll")] static extern bool KillTimer(IntPtr f, IntPtr id);
  }
}
