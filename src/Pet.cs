/*
 * Runs an animated mascot as a borderless, transparent, topmost window whose one Image is moved
 * and redrawn by a timer. Each tick calls Advance, which moves the window for the current mode or
 * action, steps the frame counter and, when a cycle ends, chains to the next action, climb or
 * walk. Draw then places the current frame so its anchor stays fixed. Actions that are not
 * preloaded are read on a worker thread, and a generation counter bumped by every switch drops
 * results that arrive late. Size and speed are read from a two-number file in the constructor and
 * written on close.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
 
namespace Telrilio.Helper
{
    /// <summary>
    /// A window that is itself the mascot: the window's position is the character's position, and
    /// the window is resized to fit each clip.
    /// </summary>
    sealed class Pet : Window
    {
        /// <summary>
        /// One flip shared by all instances; Draw applies it when direction is positive, so frames
        /// are drawn facing left by default.
        /// </summary>
        static readonly ScaleTransform Mirror = new ScaleTransform(-1, 1);
 
        readonly Image sprite = new Image();
        readonly DispatcherTimer timer = new DispatcherTimer();
        /// <summary>
        /// Measures real time between ticks so OnTimerTick can make up for late ticks in packs with
        /// a Quiet action.
        /// </summary>
        readonly Stopwatch playbackClock = new Stopwatch();
        /// <summary>
        /// Milliseconds not yet spent on Advance calls, capped at three intervals, so a long stall
        /// gives at most three catch-up steps.
        /// </summary>
        double tickCarryMs;
        readonly RolePack pack;
        readonly double baseScale;
        readonly string preferences;
        List<Frame> clip;
        List<Frame> tapClip;
        /// <summary>
        /// Tap clips kept after loading, at most four entries; other responses are read again on
        /// each tap.
        /// </summary>
        readonly Dictionary<ActionData, List<Frame>> tapCache = new Dictionary<ActionData, List<Frame>>();
        /// <summary>
        /// tapRequest is bumped by every CancelTap and every new tap, so a tap load that finishes
        /// after either is dropped.
        /// </summary>
        int tapIndex, tapTicks, tapRequest;
        int favoritesUntilVariation;
        int activitiesUntilSurprise;
        bool tapPending;
        /// <summary>
        /// direction -1 faces and moves left, 1 right; wallDirection -1 climbs up, 1 down.
        /// generation is bumped by every clip switch and on close, so async loads can tell they are
        /// stale.
        /// </summary>
        int index, ticks, direction = -1, generation, wallDirection = -1;
        /// <summary>
        /// groundedTop is the Top a jump rises from and is restored to; jumpPhase runs from 0 to 1
        /// over one hop.
        /// </summary>
        double scale, baseline, groundedTop, jumpPhase;
        bool dragging, preferencesChanged;
        Point? press;
        /// <summary>
        /// Seeded from a new Guid's hash rather than the default time-based seed.
        /// </summary>
        readonly Random rhythm = new Random(Guid.NewGuid().GetHashCode());
        readonly Queue<ActionData> upcoming = new Queue<ActionData>();
        bool automatic, wallPending, loadingManual;
        int strollMs, loopsRemaining;
        /// <summary>
        /// climbTurnY is the Top where an automatic climb turns back down; quietHoldScale stretches
        /// long Quiet poses, see PoseTicks.
        /// </summary>
        double climbTurnY, quietHoldScale = 1.0;

        /// <summary>
        /// True in Roam mode and also while an action chosen by roaming plays in Original mode.
        /// </summary>
        internal bool AutomaticRoaming { get { return Mode == PetMode.Roam || automatic; } }
        internal PetMode Mode { get; private set; }
        internal ActionData Selected { get; private set; }
        internal int SizePercent { get; private set; }
        internal int SpeedPercent { get; private set; }

        /// <summary>
        /// Preferences are read before the timer interval and the first clip are set, because both
        /// depend on SpeedPercent and SizePercent.
        /// </summary>
        internal Pet(RolePack role, string preferencesFile = null)
        {
            pack = role;
            favoritesUntilVariation = rhythm.Next(2, 5);
            activitiesUntilSurprise = rhythm.Next(6, 10);
            preferences = preferencesFile;
            SizePercent = SpeedPercent = 100;
            ReadPreferences();
            Title = role.Name + " · Telrilio";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = ShowActivated = false;
            var canvas = new Canvas();
            Content = canvas;
            canvas.Children.Add(sprite);
            sprite.RenderTransformOrigin = new Point(0.5, 0.5);
            var frames = (role.Walk ?? role.Idle).Concat(role.Idle ?? role.Walk);
            // The largest frame side is scaled toward 160 units, but frames are never enlarged
            // more than 1.5 times.
            baseScale = Math.Min(1.5, 160 / frames.Max(f => Math.Max(f.Width, f.Height)));
            // Example: Tick 50 at SpeedPercent 200 gives 50*100/200 = 25 ms, so speed changes the
            // tick rate, not the step sizes.
            timer.Interval = TimeSpan.FromMilliseconds(pack.Tick * 100.0 / SpeedPercent);
            // Fit runs here before Left and Top are set, so it sizes the window without moving it.
            SwitchDefault(role.Walk == null ? PetMode.Rest : PetMode.Roam);
            var area = SystemParameters.WorkArea;
            Left = area.Left + (area.Width - Width) * 0.72;
            Top = area.Bottom - Height;
            if (role.Activities.Count > 0)
            {
                foreach (var activity in role.Activities) upcoming.Enqueue(activity);
                // Without a Quiet action the pet starts near the right edge facing right, and the
                // 900 ms stroll brings the first activity sooner.
                if (role.Quiet == null)
                {
                    direction = 1;
                    Left = Math.Max(area.Left, area.Right - Width - Math.Min(210, area.Width * 0.2));
                    strollMs = 900;
                }
            }
            ContextMenu = new PetMenu(this, role);
            // press is the window-relative mouse-down point; tap and drag both need it and both
            // clear it.
            MouseLeftButtonDown += (s, e) => press = e.GetPosition(this);
            MouseLeftButtonUp += (s, e) =>
            {
                var start = press; press = null;
                // A release within 5 units of the press that did not turn into a drag counts as a
                // tap.
                if (start.HasValue && !dragging && (e.GetPosition(this) - start.Value).Length < 5)
                    RespondToTap();
            };
            MouseMove += (s, e) =>
            {
                if (!press.HasValue || e.LeftButton != MouseButtonState.Pressed || dragging) return;
                var delta = e.GetPosition(this) - press.Value;
                // A Manhattan distance of 5 starts a drag; smaller jitter still ends as a tap.
                if (Math.Abs(delta.X) + Math.Abs(delta.Y) < 5) return;
                dragging = true;
                CancelTap();
                // DragMove returns when the button is released; the new position then becomes the
                // jump base, and an action chosen by roaming gives way to roaming again.
                try { DragMove(); }
                finally { dragging = false; press = null; groundedTop = Top; if (automatic) SwitchDefault(PetMode.Roam); }
            };
            timer.Tick += (s, e) => OnTimerTick();
            // The clock restarts on load so the first tick measures only time since the timer
            // started.
            Loaded += (s, e) => { groundedTop = Top; playbackClock.Restart(); timer.Start(); };
            // Bumping generation makes any load still running drop its result.
            Closed += (s, e) => { generation++; timer.Stop(); SavePreferences(); };
        }

        /// <summary>
        /// Returns the work area of the monitor that holds the window, converted from device pixels
        /// to WPF units by the composition target's transform; before the window has a presentation
        /// source it falls back to the primary work area.
        /// </summary>
        internal Rect WorkArea()
        {
            var source = PresentationSource.FromVisual(this);
            if (source == null || source.CompositionTarget == null) return SystemParameters.WorkArea;
            var current = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
            var area = current.WorkingArea;
            var matrix = source.CompositionTarget.TransformFromDevice;
            return new Rect(matrix.Transform(new Point(area.Left, area.Top)), matrix.Transform(new Point(area.Right, area.Bottom)));
        }

        static double Clamp(double value, double min, double max) { return Math.Max(min, Math.Min(max, value)); }

        /// <summary>
        /// Expects "size,speed" as two integers; a file over 128 bytes, any other shape or a read
        /// error leaves both at 100. Values are clamped to 60–150 and 50–200.
        /// </summary>
        void ReadPreferences()
        {
            if (preferences == null || !File.Exists(preferences)) return;
            try
            {
                if (new FileInfo(preferences).Length > 128) return;
                var parts = File.ReadAllText(preferences).Split(',');
                int size, speed;
                if (parts.Length == 2 && int.TryParse(parts[0], out size) && int.TryParse(parts[1], out speed))
                {
                    SizePercent = (int)Clamp(size, 60, 150);
                    SpeedPercent = (int)Clamp(speed, 50, 200);
                }
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Writes only after a change. The text goes to a .tmp file first, then replaces or becomes
        /// the real file, so a failed write leaves the old file as it was; on errors the flag stays
        /// set for a later try.
        /// </summary>
        internal void SavePreferences()
        {
            if (!preferencesChanged || preferences == null) return;
            var temporary = preferences + ".tmp";
            try
            {
                File.WriteAllText(temporary, SizePercent + "," + SpeedPercent);
                if (File.Exists(preferences)) File.Replace(temporary, preferences, null);
                else File.Move(temporary, preferences);
                preferencesChanged = false;
            }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        internal void SetSize(int percent)
        {
            SizePercent = (int)Clamp(percent, 60, 150);
            preferencesChanged = true;
            Fit();
        }
        internal void SetSpeed(int percent)
        {
            SpeedPercent = (int)Clamp(percent, 50, 200);
            preferencesChanged = true;
            timer.Interval = TimeSpan.FromMilliseconds(pack.Tick * 100.0 / SpeedPercent);
            // Resetting the carry and the clock keeps time measured under the old interval from
            // causing extra steps.
            tickCarryMs = 0;
            playbackClock.Restart();
        }
        internal void Roam() { SwitchDefault(PetMode.Roam); }
        internal void Rest() { SwitchDefault(PetMode.Rest); }
        internal void ToggleFollow() { SwitchDefault(Mode == PetMode.Follow ? PetMode.Roam : PetMode.Follow); }

        /// <summary>
        /// Bumps generation so a pending load is dropped, puts the window back where a jump started
        /// or on the floor after an automatic climb, and clears the roaming flags. For packs with a
        /// Quiet action, Roam means playing Quiet as a roaming action, which must already be in
        /// AmbientClips.
        /// </summary>
        void SwitchDefault(PetMode mode)
        {
            generation++;
            if (Selected != null && IsJump(Selected)) Top = groundedTop;
            if (automatic && Selected == pack.Climb && IsLoaded && !dragging) Top = WorkArea().Bottom - Height;
            automatic = wallPending = loadingManual = false;
            if (mode == PetMode.Roam && pack.Quiet != null)
            {
                StartAction(pack.Quiet, pack.AmbientClips[pack.Quiet], true);
                return;
            }
            StartDefaultClip(mode);
        }

        /// <summary>
        /// Picks a walk of 1.9–3.4 s before the next activity; without a Walk clip the mode is
        /// forced to Rest. Rest uses Idle, falling back to Walk, whose frames Advance then holds
        /// still.
        /// </summary>
        void StartDefaultClip(PetMode mode)
        {
            strollMs = rhythm.Next(1900, 3400);
            Mode = pack.Walk == null ? PetMode.Rest : mode;
            Selected = null;
            SetClip(Mode == PetMode.Rest ? (pack.Idle ?? pack.Walk) : pack.Walk);
            AutomationProperties.SetItemStatus(this, Mode.ToString());
        }

        internal void Play(ActionData action) { LoadAndPlay(action, false); }
        /// <summary>
        /// Preloaded ambient clips play at once; others are read on the thread pool while
        /// loadingManual pauses ticks, and a null read counts as a failure. On failure a roaming
        /// request falls back to roaming and a user request shows a message, but only if no switch
        /// happened meanwhile.
        /// </summary>
        async void LoadAndPlay(ActionData action, bool fromRoam)
        {
            var requestGeneration = ++generation;
            CancelTap();
            List<Frame> frames;
            if (pack.AmbientClips.TryGetValue(action, out frames) && frames != null)
            {
                loadingManual = false;
                PlayLoaded(action, frames, fromRoam);
                return;
            }
            loadingManual = true;
            try
            {
                frames = await Task.Run(() => pack.ReadAction(action)) ?? 
                    throw new InvalidDataException();
            }
            catch (Exception)
            {
                if (requestGeneration == generation && fromRoam) SwitchDefault(PetMode.Roam);
                else if (requestGeneration == generation && IsLoaded) MessageBox.Show(this, Words.Get(5), Words.Get(0));
                return;
            }
            finally { if (requestGeneration == generation) loadingManual = false; }
            if (requestGeneration != generation) return;
            PlayLoaded(action, frames, fromRoam);
        }
        /// <summary>
        /// Example: Tick 50 and frames totalling 16 ticks give 800 ms per cycle, so ceil(2400/800)
        /// = 3 loops; packs with Quiet play roaming actions once.
        /// </summary>
        void PlayLoaded(ActionData action, List<Frame> frames, bool fromRoam)
        {
            if (fromRoam)
                loopsRemaining = pack.Quiet != null ? 1 :
                    Math.Max(1, (int)Math.Ceiling(2400.0 / (pack.Tick * frames.Sum(f => f.Ticks))));
            StartAction(action, frames, fromRoam);
        }

        /// <summary>
        /// Bumps tapRequest even when no tap is showing, so a load in flight is dropped; when a tap
        /// clip was showing, the status and frame go back to the main clip.
        /// </summary>
        void CancelTap()
        {
            tapRequest++;
            tapPending = false;
            if (tapClip == null) return;
            tapClip = null;
            AutomationProperties.SetItemStatus(this, Selected == null ? Mode.ToString() : Selected.name);
            Draw();
        }

        /// <summary>
        /// Ignored while a tap loads or plays, while a manual load runs, or during a drag. The
        /// response is looked up by the current action name or mode, then overridden by a mapping
        /// from the current frame's sprite key.
        /// </summary>
        async void RespondToTap()
        {
            if (tapPending || tapClip != null || loadingManual || dragging) return;
            ActionData response;
            if (!pack.TapActions.TryGetValue(Selected == null ? Mode.ToString() : Selected.name, out response)) return;
            var source = clip[index];
            ActionData exactResponse;
            if (pack.PoseTaps.TryGetValue(source.SpriteKey, out exactResponse)) response = exactResponse;
            var request = ++tapRequest;
            var requestGeneration = generation;
            tapPending = true;
            try
            {
                List<Frame> frames;
                if (!tapCache.TryGetValue(response, out frames))
                {
                    frames = await Task.Run(() => pack.ReadAction(response));
                    // A result is dropped if a newer tap, cancel or switch happened, or if its
                    // frame count differs from the first animation's pose count.
                    if (request != tapRequest || requestGeneration != generation ||
                        frames == null || frames.Count != response.animations[0].poses.Length) return;
                    if (tapCache.Count < 4) tapCache.Add(response, frames);
                }
                // Every tap frame must match the current frame's size and anchor within 0.01, so
                // swapping frames in place does not shift the character; otherwise the tap is
                // skipped.
                if (frames.Any(f => f.Width != source.Width || f.Height != source.Height ||
                    Math.Abs(f.AnchorX - source.AnchorX) > 0.01 || Math.Abs(f.AnchorY - source.AnchorY) > 0.01)) return;
                tapClip = frames; tapIndex = 0; tapTicks = frames[0].Ticks;
                AutomationProperties.SetItemStatus(this, response.name);
                Draw();
            }
            catch (IOException) { }
            catch (InvalidDataException) { }
            catch (FileFormatException) { }
            catch (NotSupportedException) { }
            finally { if (request == tapRequest) tapPending = false; }
        }

        /// <summary>
        /// Returns a jump or automatic climb to its ground line, then places the window for the
        /// action's border: walls snap to the nearer side, ceilings to the top, floors to the
        /// bottom. Example: a window centered left of the middle faces left, moves to the left
        /// edge, and climbs down if it is already at the top, else up.
        /// </summary>
        void StartAction(ActionData action, List<Frame> frames, bool fromRoam)
        {
            if (Selected != null && IsJump(Selected)) Top = groundedTop;
            if (automatic && Selected == pack.Climb && action != pack.Climb) Top = WorkArea().Bottom - Height;
            automatic = fromRoam;
            // A roaming Quiet action gets a random hold factor between 0.87 and 1.16 for its long
            // poses.
            quietHoldScale = fromRoam && action == pack.Quiet ? 0.87 + rhythm.NextDouble() * 0.29 : 1;
            wallPending = false;
            Mode = PetMode.Original;
            Selected = action;
            SetClip(frames);
            AutomationProperties.SetItemStatus(this, action.name);
            var area = WorkArea();
            if (action.borderType == "Wall")
            {
                direction = Left + Width / 2 < area.Left + area.Width / 2 ? -1 : 1;
                Left = direction < 0 ? area.Left : Math.Max(area.Left, area.Right - Width);
                wallDirection = Top <= area.Top ? 1 : -1;
                // An automatic climb rises about 1.15 window heights before turning, never above
                // the work area.
                climbTurnY = Math.Max(area.Top, Top - Height * 1.15);
            }
            else if (action.borderType == "Ceiling") Top = area.Top;
            else if (action.borderType == "Floor") Top = area.Bottom - Height;
            else if (action.embedType == "Fall" && Top >= area.Bottom - Height - 1)
                Top = Math.Max(area.Top, Top - Height);
            // Set after placement so later jumps and refits start from the new spot.
            groundedTop = Top;
            Draw();
        }

        /// <summary>
        /// An empty queue is refilled in random order; with a Favorite and more than one activity,
        /// Favorite goes before each other activity, giving Favorite, a, Favorite, b. A Surprise
        /// takes the next slot every 7–11 activities (6–9 the first time), and FavoriteVariation
        /// replaces every 3rd–5th Favorite (2nd–4th at first).
        /// </summary>
        void NextActivity()
        {
            if (upcoming.Count == 0)
            {
                if (pack.Favorite != null && pack.Activities.Count > 1)
                    foreach (var activity in pack.Activities.Where(a => a != pack.Favorite).OrderBy(a => rhythm.Next()))
                    { upcoming.Enqueue(pack.Favorite); upcoming.Enqueue(activity); }
                else foreach (var activity in pack.Activities.OrderBy(a => rhythm.Next())) upcoming.Enqueue(activity);
            }
            ActionData action;
            if (pack.Surprise != null && --activitiesUntilSurprise == 0)
            {
                action = pack.Surprise;
                activitiesUntilSurprise = rhythm.Next(7, 12);
            }
            else
            {
                action = upcoming.Dequeue();
                if (action == pack.Favorite && pack.FavoriteVariation != null && --favoritesUntilVariation == 0)
                {
                    action = pack.FavoriteVariation;
                    favoritesUntilVariation = rhythm.Next(3, 6);
                }
            }
            LoadAndPlay(action, true);
        }

        /// <summary>
        /// Restarts at frame 0 and refits the window; any tap overlay is cancelled first because
        /// its frames were matched against the old clip.
        /// </summary>
        void SetClip(List<Frame> frames)
        {
            CancelTap();
            clip = frames;
            index = 0;
            ticks = PoseTicks(clip[0]);
            jumpPhase = 0;
            Fit();
            groundedTop = Top;
        }

        /// <summary>
        /// Scale follows SizePercent but shrinks if the clip would not fit the work area. The width
        /// is twice the widest reach from any anchor, so anchors sit on the center line; for
        /// example, a frame 40 wide with anchor 10 reaches 30, giving width 60*scale. A placed
        /// window keeps its center and anchor line, clamped on screen.
        /// </summary>
        void Fit()
        {
            var area = WorkArea();
            var oldWidth = Width;
            var oldBaseline = baseline;
            // Left and Top are NaN until the constructor first positions the window.
            var placed = !double.IsNaN(Left) && !double.IsNaN(Top);
            scale = baseScale * SizePercent / 100;
            var horizontalRadius = clip.Max(f => Math.Max(f.AnchorX, f.Width - f.AnchorX));
            var anchorY = clip.Max(f => f.AnchorY);
            var below = clip.Max(f => f.Height - f.AnchorY);
            scale = Math.Min(scale, Math.Min(area.Width / Math.Max(1, 2 * horizontalRadius),
                area.Height / Math.Max(1, anchorY + below)));
            baseline = anchorY * scale;
            Width = Math.Max(24, 2 * horizontalRadius * scale);
            Height = Math.Max(24, (anchorY + below) * scale);
            if (placed)
            {
                Left = Clamp(Left + (oldWidth - Width) / 2, area.Left, area.Right - Width);
                Top = Clamp(Top + oldBaseline - baseline, area.Top, area.Bottom - Height);
                groundedTop = Clamp(groundedTop + oldBaseline - baseline, area.Top, area.Bottom - Height);
            }
            Draw();
        }

        static bool IsJump(ActionData action) { return action.embedType == "Jump" || action.embedType == "ComplexJump"; }
        /// <summary>
        /// Long poses of a roaming Quiet action are stretched by quietHoldScale and capped at
        /// 1800/Tick ticks; example: 30 ticks at 1.1 gives 33, under the cap of 36 for Tick 50.
        /// </summary>
        int PoseTicks(Frame frame)
        {
            if (!automatic || Selected != pack.Quiet || frame.Ticks < 22) return frame.Ticks;
            return Math.Max(1, Math.Min(1800 / pack.Tick, (int)Math.Round(frame.Ticks * quietHoldScale)));
        }

        /// <summary>
        /// Packs without Quiet advance once per tick; others advance once for each full interval of
        /// measured time, so late ticks are made up. Paused states drop the carry so resuming does
        /// not cause a burst.
        /// </summary>
        void OnTimerTick()
        {
            var measured = playbackClock.Elapsed.TotalMilliseconds; playbackClock.Restart();
            if (dragging || loadingManual || ContextMenu.IsOpen) { tickCarryMs = 0; return; }
            if (pack.Quiet == null) { Advance(); return; }
            var interval = timer.Interval.TotalMilliseconds;
            tickCarryMs = Math.Min(tickCarryMs + measured, 3 * interval);
            while (tickCarryMs >= interval) { tickCarryMs -= interval; Advance(); }
        }

        /// <summary>
        /// The order is tap overlay, movement, frame step, then cycle-end transitions; each
        /// transition returns after starting a new clip so the old frame is not drawn over it.
        /// </summary>
        void Advance()
        {
            if (tapPending) return;
            if (tapClip != null)
            {
                if (--tapTicks <= 0 && ++tapIndex == tapClip.Count) { CancelTap(); return; }
                if (tapTicks <= 0) { tapTicks = tapClip[tapIndex].Ticks; Draw(); }
                return;
            }
            var frame = clip[index];
            var area = WorkArea();
            var movingHorizontally = Mode == PetMode.Roam || Mode == PetMode.Follow;
            if (Mode == PetMode.Original)
            {
                if (Selected.borderType == "Wall" && Selected.type == "Move")
                {
                    // Moves 1 to 12 units per tick by the frame's vertical step. An automatic
                    // climb turns down at climbTurnY, and on reaching the floor it reverses
                    // heading and roams; a user-chosen climb bounces between top and bottom.
                    var nextTop = Top + wallDirection * Clamp(Math.Abs(frame.VerticalStep) * scale, 1, 12);
                    if (automatic)
                    {
                        if (wallDirection < 0 && nextTop <= climbTurnY) { nextTop = climbTurnY; wallDirection = 1; }
                        else if (wallDirection > 0 && nextTop + Height >= area.Bottom) { direction *= -1; SwitchDefault(PetMode.Roam); return; }
                    }
                    else if (nextTop < area.Top || nextTop + Height > area.Bottom) wallDirection *= -1;
                    Top = Clamp(nextTop, area.Top, area.Bottom - Height);
                }
                else if (IsJump(Selected))
                {
                    // Example: Tick 50 adds about 0.053 per tick, so one hop lasts about 19 ticks
                    // and rises at most 100 units or 70% of the height.
                    jumpPhase = (jumpPhase + pack.Tick / 950.0) % 1;
                    Top = Math.Max(area.Top, groundedTop - Math.Sin(jumpPhase * Math.PI) * Math.Min(100, Height * 0.7));
                }
                else if (Selected.embedType == "Fall") Top = Math.Min(area.Bottom - Height, Top + Math.Max(4, 8 * scale));
                else movingHorizontally = Selected.type == "Move";
            }
            if (movingHorizontally)
            {
                // Steps are scaled and kept within 0.6–14 units per tick; in Quiet packs a still
                // frame of an action stays fully still.
                var speed = Clamp(frame.Step * scale, 0.6, 14);
                if (pack.Quiet != null && Mode == PetMode.Original && frame.Step == 0) speed = 0;
                if (Mode == PetMode.Follow)
                {
                    // The pet stops horizontally once the mouse is within half a width plus 12 of
                    // its center, and moves vertically toward the mouse by at most one step.
                    var mouse = Mouse.GetPosition(this);
                    var dx = mouse.X - Width / 2;
                    if (Math.Abs(dx) <= Width * 0.5 + 12) speed = 0;
                    else direction = dx < 0 ? -1 : 1;
                    var dy = mouse.Y - Height / 2;
                    if (Math.Abs(dy) > Height * 0.5 + 12)
                        Top = Clamp(Top + Math.Sign(dy) * Math.Min(Math.Abs(dy), Math.Max(1, frame.Step * scale)),
                            area.Top, area.Bottom - Height);
                }
                var next = Left + direction * speed;
                // At a side edge, automatic roaming with a Climb clip flags a climb instead of
                // turning; otherwise the heading reverses.
                if (Mode != PetMode.Follow && (next < area.Left || next + Width > area.Right))
                {
                    if (AutomaticRoaming && pack.Climb != null && (Mode == PetMode.Roam || pack.Quiet == null))
                    { wallPending = true; }
                    else direction *= -1;
                }
                Left = Clamp(Left + direction * speed, area.Left, area.Right - Width);
            }
            bool cycleEnded = false;
            // In Rest without an Idle clip the Walk frames are held still.
            if (Mode != PetMode.Rest || pack.Idle != null)
            {
                if (--ticks <= 0) { index = (index + 1) % clip.Count; ticks = PoseTicks(clip[index]); cycleEnded = index == 0; }
            }
            // In Roam the climb starts at once; a running action finishes its cycle first.
            if (wallPending && (Mode == PetMode.Roam || cycleEnded)) { StartAction(pack.Climb, pack.AmbientClips[pack.Climb], true); return; }
            // A user-chosen ambient or tap action in a Quiet pack plays one cycle, then roaming
            // resumes.
            var autonomousCyclePending = cycleEnded && (Mode == PetMode.Original && pack.Quiet != null) &&
                ((Selected != pack.Climb && pack.AmbientClips.ContainsKey(Selected)) ||
                pack.TapActions.ContainsValue(Selected) || pack.PoseTaps.ContainsValue(Selected)) && !automatic;
            if (autonomousCyclePending) { SwitchDefault(PetMode.Roam); return; }
            // After each roaming Quiet cycle, one time in four the pet walks for 3–6.5 s;
            // otherwise the next activity starts.
            if (automatic && Selected == pack.Quiet && cycleEnded)
            {
                if (rhythm.Next(4) == 0)
                { automatic = false; StartDefaultClip(PetMode.Roam); strollMs = rhythm.Next(3000, 6500); }
                else { NextActivity(); }
                return;
            }
            // When the loops run out, a moving action that ended within 12 units of a side climbs
            // in Quiet packs; otherwise roaming resumes.
            if (automatic && Selected != pack.Climb && cycleEnded && --loopsRemaining <= 0)
            {
                if (pack.Quiet != null && Selected.type == "Move" &&
                    pack.Climb != null && Math.Min(Left - area.Left, area.Right - Left - Width) < 12)
                { StartAction(pack.Climb, pack.AmbientClips[pack.Climb], true); return; }
                SwitchDefault(PetMode.Roam); return;
            }
            // strollMs counts down by Tick per Advance; the activity starts at the first cycle end
            // after it runs out.
            if (Mode == PetMode.Roam && pack.Activities.Count > 0 && (strollMs -= pack.Tick) <= 0 && cycleEnded)
            { NextActivity(); return; }
            Draw();
        }

        /// <summary>
        /// Puts the frame's anchor on the window's center line and on the baseline. When mirrored,
        /// the flip around the image center moves the anchor to Width - AnchorX, so the left offset
        /// uses that instead.
        /// </summary>
        void Draw()
        {
            var frame = tapClip == null ? clip[index] : tapClip[tapIndex];
            sprite.Source = frame.Image;
            sprite.Width = frame.Width * scale;
            sprite.Height = frame.Height * scale;
            sprite.RenderTransform = direction < 0 ? Transform.Identity : Mirror;
            Canvas.SetLeft(sprite, Width / 2 - (direction < 0 ? frame.AnchorX : frame.Width - frame.AnchorX) * scale);
            Canvas.SetTop(sprite, baseline - frame.AnchorY * scale);
        }
    }

}
