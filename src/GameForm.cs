/*
 * Runs the whole game in one WinForms window: a 16 ms timer advances the pond simulation and
 * repaints, mouse and keyboard handlers steer the camera and fire a two-shell shotgun, and OnPaint
 * hands the scene to WorldRenderer before drawing either the HUD or the menu. The three entity
 * lists are owned here and shared by reference with each duck update and with the renderer. The
 * screen state gates everything: Paused freezes the simulation, MainMenu keeps it running under an
 * automatic camera pan, and only Playing counts sway time, accepts shots and moves the camera from
 * input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EternalDuckHunt3D
{
    /// <summary>
    /// Paused is reached only from Playing via Escape, and the menu overlay is drawn for both
    /// MainMenu and Paused.
    /// </summary>
    public enum GameScreenState
    {
        MainMenu,
        Playing,
        Paused
    }

    public class GameForm : Form
    {
        private Timer _gameTimer;
        private Random _rnd;
        private GameScreenState _screenState;

        // Camera & Orientation
        private Vec3 _camPos;
        /// <summary>
        /// Yaw is unbounded; pitch is clamped to the range -0.55 to 0.65 by both the mouse and the
        /// keyboard handlers.
        /// </summary>
        private float _yaw;
        private float _pitch;
        private Point _lastMousePos;
        private bool _mouseLocked;

        // World Entities
        private List<Duck> _ducks;
        private List<Egg> _eggs;
        private List<Particle> _particles;

        // Weapon & Ammo State (Break Mechanics)
        private int _shells;
        /// <summary>
        /// Seconds left until both barrels refill; while it is above zero, shots and manual reloads
        /// are refused.
        /// </summary>
        private float _reloadTimer;
        /// <summary>
        /// Recoil and flash are set to 1 on each shot and decay to 0 in the tick; they only feed
        /// the renderer.
        /// </summary>
        private float _recoil;
        private float _muzzleFlash;
        private float _swayTime;

        // Game statistics
        private int _ducksHit = 0;
        private int _eggsBroken = 0;
        private int _ducklingsHatched = 0;
        /// <summary>
        /// Also drives the menu camera pan, so it advances in MainMenu as well as Playing.
        /// </summary>
        private float _watchTimeSeconds = 0;
        /// <summary>
        /// Countdown for ambient flying spawns; the first spawn can come after 5 seconds, later
        /// ones every 3.5 seconds.
        /// </summary>
        private float _ambientSpawnTimer;

        // UI layout rects
        private Rectangle _btnStartRect;
        private Rectangle _btnSoundRect;
        private Rectangle _btnResetRect;
        private Rectangle _btnExitRect;

        public GameForm()
        {
            this.Text = "Вечная 3D Охота и Наблюдение за Утками";
            this.Width = 1100;
            this.Height = 720;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.DoubleBuffered = true;
            this.KeyPreview = true;

            // The single Random instance is also passed to every Duck, so all randomness comes
            // from one stream.
            _rnd = new Random();
            _screenState = GameScreenState.MainMenu;
            _camPos = new Vec3(0, 3.2f, 0);
            _yaw = 0f;
            _pitch = -0.04f;
            _mouseLocked = false;

            _ducks = new List<Duck>();
            _eggs = new List<Egg>();
            _particles = new List<Particle>();

            _shells = 2;
            _reloadTimer = 0f;
            _recoil = 0f;
            _muzzleFlash = 0f;
            _swayTime = 0f;
            _ducksHit = 0;
            _eggsBroken = 0;
            _ducklingsHatched = 0;
            _watchTimeSeconds = 0f;
            _ambientSpawnTimer = 5.0f;

            // Sound setup runs before ResetWorld and before the timer starts, so no tick or click
            // can reach SoundEngine before Init.
            SoundEngine.Init();
            ResetWorld();

            _gameTimer = new Timer();
            // The tick assumes this interval: OnGameTick advances by a fixed 0.016 s regardless of
            // how late the timer fires.
            _gameTimer.Interval = 16; // ~60 FPS
            _gameTimer.Tick += OnGameTick;
            _gameTimer.Start();

            this.MouseDown += OnMouseDownHandler;
            this.MouseMove += OnMouseMoveHandler;
            this.KeyDown += OnKeyDownHandler;
            // OnResize also calls UpdateMenuLayout, so the button rectangles are recomputed
            // whenever the client size changes.
            this.Resize += (s, e) => UpdateMenuLayout();
            UpdateMenuLayout();
        }

        /// <summary>
        /// Clears all entities and statistics and refills both barrels, but leaves the camera
        /// angles, screen state and spawn timer as they were.
        /// </summary>
        private void ResetWorld()
        {
            _ducks.Clear();
            _eggs.Clear();
            _particles.Clear();

            _ducksHit = 0;
            _eggsBroken = 0;
            _ducklingsHatched = 0;
            _watchTimeSeconds = 0f;
            _shells = 2;
            _reloadTimer = 0f;

            // Initial pond population: a few ducklings and adult ducks
            for (int i = 0; i < 12; i++)
            {
                // Spawn area spans x from -40 to 40 and z from 32 to 84, at ground height 0.
                float x = (float)(_rnd.NextDouble() * 80 - 40);
                float z = (float)(32 + _rnd.NextDouble() * 52);
                float age = i < 4 ? 0.20f : (0.85f + (float)_rnd.NextDouble() * 0.4f);
                _ducks.Add(new Duck(new Vec3(x, 0, z), age, _rnd));
            }
        }

        /// <summary>
        /// Lays out four 280x48 buttons stacked 62 px apart (14 px gaps), horizontally centred,
        /// with the first top 60 px above the vertical centre. Example: a 1000x700 client gives x
        /// 360 and tops at 290, 352, 414 and 476.
        /// </summary>
        private void UpdateMenuLayout()
        {
            int w = 280;
            int h = 48;
            int cx = ClientSize.Width / 2 - w / 2;
            int sy = ClientSize.Height / 2 - 60;

            _btnStartRect = new Rectangle(cx, sy, w, h);
            _btnSoundRect = new Rectangle(cx, sy + 62, w, h);
            _btnResetRect = new Rectangle(cx, sy + 124, w, h);
            _btnExitRect = new Rectangle(cx, sy + 186, w, h);
        }

        /// <summary>
        /// Capturing hides the cursor and warps it to the client centre; mouse-look then measures
        /// each move from that centre.
        /// </summary>
        private void SetMouseCapture(bool capture)
        {
            _mouseLocked = capture;
            if (capture)
            {
                Cursor.Hide();
                _lastMousePos = PointToScreen(new Point(ClientSize.Width / 2, ClientSize.Height / 2));
                Cursor.Position = _lastMousePos;
            }
            else
            {
                Cursor.Show();
            }
        }

        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                if (_screenState == GameScreenState.Playing)
                {
                    _screenState = GameScreenState.Paused;
                    SetMouseCapture(false);
                }
                else if (_screenState == GameScreenState.Paused)
                {
                    _screenState = GameScreenState.Playing;
                    SetMouseCapture(true);
                }
            }
            else if (_screenState == GameScreenState.Playing)
            {
                // Key steps rely on key auto-repeat for continuous turning: 0.05 yaw and 0.04
                // pitch per KeyDown, with pitch clamped like the mouse.
                if (e.KeyCode == Keys.Left || e.KeyCode == Keys.A) _yaw -= 0.05f;
                if (e.KeyCode == Keys.Right || e.KeyCode == Keys.D) _yaw += 0.05f;
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.W) _pitch = Math.Min(0.65f, _pitch + 0.04f);
                if (e.KeyCode == Keys.Down || e.KeyCode == Keys.S) _pitch = Math.Max(-0.55f, _pitch - 0.04f);

                // Manual reload starts only when a barrel is empty and no reload is already
                // running; the tick refills to 2 when the timer expires.
                if (e.KeyCode == Keys.R && _shells < 2 && _reloadTimer <= 0)
                {
                    _reloadTimer = 0.65f;
                    SoundEngine.PlayReload();
                }
            }
        }

        private void OnMouseMoveHandler(object sender, MouseEventArgs e)
        {
            if (_screenState != GameScreenState.Playing || !_mouseLocked) return;

            // The centre is recomputed each move so window moves or resizes do not skew the delta.
            Point center = PointToScreen(new Point(ClientSize.Width / 2, ClientSize.Height / 2));
            int dx = Cursor.Position.X - center.X;
            int dy = Cursor.Position.Y - center.Y;

            if (dx != 0 || dy != 0)
            {
                // 0.0025 per pixel: a 100 px move turns the yaw by 0.25. Moving up gives negative
                // dy, which raises the pitch.
                _yaw += dx * 0.0025f;
                _pitch -= dy * 0.0025f;
                _pitch = Math.Max(-0.55f, Math.Min(0.65f, _pitch));
                
                // Warping back to the centre keeps every later delta relative to the centre, so
                // the view can turn without the cursor reaching a screen edge.
                Cursor.Position = center;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateMenuLayout();
            Invalidate();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F11 toggles between a borderless maximised window and a normal sizable one;
            // returning true stops the key from reaching the KeyDown handler.
            if (keyData == Keys.F11)
            {
                if (FormBorderStyle == FormBorderStyle.None)
                {
                    FormBorderStyle = FormBorderStyle.Sizable;
                    WindowState = FormWindowState.Normal;
                }
                else
                {
                    FormBorderStyle = FormBorderStyle.None;
                    WindowState = FormWindowState.Maximized;
                }
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void OnMouseDownHandler(object sender, MouseEventArgs e)
        {
            // In MainMenu and Paused, clicks only act as button presses; any button works from
            // both states, and Start doubles as Continue.
            if (_screenState == GameScreenState.MainMenu || _screenState == GameScreenState.Paused)
            {
                if (_btnStartRect.Contains(e.Location))
                {
                    _screenState = GameScreenState.Playing;
                    SetMouseCapture(true);
                }
                else if (_btnSoundRect.Contains(e.Location))
                {
                    // A quack plays as audible confirmation only when sound was just turned on.
                    SoundEngine.Enabled = !SoundEngine.Enabled;
                    if (SoundEngine.Enabled) SoundEngine.PlayQuack();
                }
                else if (_btnResetRect.Contains(e.Location))
                {
                    // Reset also drops straight into play rather than returning to the menu.
                    ResetWorld();
                    _screenState = GameScreenState.Playing;
                    SetMouseCapture(true);
                }
                else if (_btnExitRect.Contains(e.Location))
                {
                    Close();
                }
                // Repaints so labels such as the sound state update right away.
                Invalidate();
            }
            else if (_screenState == GameScreenState.Playing && e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // Window not captured yet — just capture on click
                if (!_mouseLocked)
                {
                    SetMouseCapture(true);
                    return;
                }

                FireShotgun();
            }
        }

        /// <summary>
        /// One shot tests every live duck and egg against a screen-space circle around the
        /// crosshair, so a single shot can hit several targets.
        /// </summary>
        private void FireShotgun()
        {
            if (_reloadTimer > 0) return;

            // Clicking with empty barrels starts a 0.65 s reload instead of firing.
            if (_shells <= 0)
            {
                _reloadTimer = 0.65f;
                SoundEngine.PlayReload();
                return;
            }

            _shells--;
            _recoil = 1.0f;
            _muzzleFlash = 1.0f;
            SoundEngine.PlayShotgun();

            // Firing the last shell starts an automatic 0.75 s reload.
            if (_shells == 0)
            {
                _reloadTimer = 0.75f;
                SoundEngine.PlayReload();
            }

            int cx = ClientSize.Width / 2;
            int cy = ClientSize.Height / 2;

            // 1. Check collision against ducks
            for (int i = _ducks.Count - 1; i >= 0; i--)
            {
                Duck d = _ducks[i];
                // Ducks marked dead here stay in the list until the next tick removes them, so
                // this skip prevents scoring the same duck twice.
                if (!d.IsAlive) continue;

                float zDepth;
                PointF proj = d.Pos.Project(_camPos, _yaw, _pitch, ClientSize.Width, ClientSize.Height, out zDepth);
                // Targets at depth 1 or less, including those behind the camera, are skipped
                // before the hit test.
                if (zDepth <= 1.0f) continue;

                // The radius shrinks with distance and grows with duck scale but never drops below
                // 22 px. Example: depth 20 and scale 1 give 650/20*0.95 = 30.9 px.
                float hitRadius = Math.Max(22, 650 / zDepth * d.Scale * 0.95f);
                float dx = proj.X - cx;
                // The circle centre is shifted up by 0.45 of the radius from the projected
                // position.
                float dy = (proj.Y - hitRadius * 0.45f) - cy; // aim at center of duck model

                if ((dx * dx + dy * dy) <= (hitRadius * hitRadius))
                {
                    d.IsAlive = false;
                    _ducksHit++;
                    
                    // Feather explosion
                    SpawnFeathers(d.Pos, d.Age < 0.55f ? Color.Gold : Color.SaddleBrown);
                }
            }

            // 2. Check collision against eggs in nest
            for (int i = _eggs.Count - 1; i >= 0; i--)
            {
                Egg e = _eggs[i];
                if (!e.IsAlive) continue;

                float zDepth;
                PointF proj = e.Pos.Project(_camPos, _yaw, _pitch, ClientSize.Width, ClientSize.Height, out zDepth);
                if (zDepth <= 1.0f) continue;

                // Eggs use a fixed scale factor with an 18 px floor; at depth 20 the radius is
                // 650/20*0.65 = 21.1 px.
                float hitRadius = Math.Max(18, 650 / zDepth * 0.65f);
                float dx = proj.X - cx;
                float dy = proj.Y - cy;

                if ((dx * dx + dy * dy) <= (hitRadius * hitRadius))
                {
                    e.IsAlive = false;
                    _eggsBroken++;
                    SoundEngine.PlayCrack();
                    
                    // Shell shatter
                    SpawnEggShells(e.Pos);
                }
            }
        }

        /// <summary>
        /// Emits 18 particles from 0.5 above the hit point, alternating the base colour with white,
        /// with upward speed 2 to 8 and sideways speed up to 4.
        /// </summary>
        private void SpawnFeathers(Vec3 pos, Color baseCol)
        {
            for (int i = 0; i < 18; i++)
            {
                Vec3 vel = new Vec3(
                    (float)(_rnd.NextDouble() * 8 - 4),
                    (float)(2 + _rnd.NextDouble() * 6),
                    (float)(_rnd.NextDouble() * 8 - 4)
                );
                Color c = (i % 2 == 0) ? baseCol : Color.WhiteSmoke;
                _particles.Add(new Particle(pos + new Vec3(0, 0.5f, 0), vel, c, 1.4f, false));
            }
        }

        /// <summary>
        /// Emits 12 ivory particles with a slower, lower spread than feathers and a shorter 1.0
        /// life value.
        /// </summary>
        private void SpawnEggShells(Vec3 pos)
        {
            for (int i = 0; i < 12; i++)
            {
                Vec3 vel = new Vec3(
                    (float)(_rnd.NextDouble() * 5 - 2.5),
                    (float)(1.5 + _rnd.NextDouble() * 4),
                    (float)(_rnd.NextDouble() * 5 - 2.5)
                );
                _particles.Add(new Particle(pos, vel, Color.Ivory, 1.0f, false));
            }
        }

        /// <summary>
        /// While paused nothing advances, not even the reload timer, but the form still repaints
        /// every tick.
        /// </summary>
        private void OnGameTick(object sender, EventArgs e)
        {
            float dt = 0.016f;

            if (_screenState != GameScreenState.Paused)
            {
                if (_screenState == GameScreenState.Playing)
                {
                    _watchTimeSeconds += dt;
                    _swayTime += dt;
                }
                else
                {
                    // Main menu attract mode background pan
                    _yaw = (float)Math.Sin(_watchTimeSeconds * 0.25f) * 0.35f;
                    _watchTimeSeconds += dt;
                }

                // Dissipate recoil & flash
                _recoil = Math.Max(0, _recoil - dt * 4.5f);
                _muzzleFlash = Math.Max(0, _muzzleFlash - dt * 14f);

                if (_reloadTimer > 0)
                {
                    _reloadTimer -= dt;
                    // Reload always refills both barrels at once, whatever was left before.
                    if (_reloadTimer <= 0) _shells = 2;
                }

                // Update Entities
                for (int i = _ducks.Count - 1; i >= 0; i--)
                {
                    // Each duck receives the shared egg and particle lists, so the egg loop below
                    // can see changes made by duck updates in the same tick.
                    _ducks[i].Update(dt, _rnd, _eggs, _particles);
                    if (!_ducks[i].IsAlive)
                    {
                        _ducks.RemoveAt(i);
                    }
                }

                // Update eggs (incubation + hatching)
                for (int i = _eggs.Count - 1; i >= 0; i--)
                {
                    bool hatched = _eggs[i].Update(dt);
                    if (hatched)
                    {
                        // Spawn newborn duckling at nest position
                        Vec3 pos = _eggs[i].Pos;
                        // The egg is removed whether or not it hatches into a duckling; at 45
                        // ducks or more it disappears without spawning one.
                        _eggs.RemoveAt(i);
                        if (_ducks.Count < 45)
                        {
                            _ducks.Add(new Duck(pos, 0.05f, _rnd)); // age 0.05 = duckling
                            _ducklingsHatched++;
                            SoundEngine.PlayQuack();
                        }
                    }
                    else if (!_eggs[i].IsAlive)
                    {
                        _eggs.RemoveAt(i);
                    }
                }

                // Update particles
                for (int i = _particles.Count - 1; i >= 0; i--)
                {
                    _particles[i].Update(dt);
                    // Particles are removed once their Life is zero or below.
                    if (_particles[i].Life <= 0) _particles.RemoveAt(i);
                }

                // Spawn ambient flying ducks periodically if low population
                if (_ducks.Count < 6)
                {
                    _ambientSpawnTimer -= dt;
                    if (_ambientSpawnTimer <= 0)
                    {
                        _ambientSpawnTimer = 3.5f;
                        // Ambient ducks enter from either side at x = ±52, height 14 and depth 35
                        // to 85, as adults already flying.
                        float sx = (_rnd.NextDouble() > 0.5) ? -52 : 52;
                        float sz = (float)(35 + _rnd.NextDouble() * 50);
                        Duck f = new Duck(new Vec3(sx, 14, sz), 0.95f, _rnd);
                        f.State = DuckState.Flying;
                        _ducks.Add(f);
                    }
                }
            }

            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int W = ClientSize.Width;
            int H = ClientSize.Height;
            // Skips all drawing for a minimised or tiny client area.
            if (W <= 10 || H <= 10) return;

            WorldRenderer.Render(g, W, H, _camPos, _yaw, _pitch, _ducks, _eggs, _particles, _recoil, _muzzleFlash, _swayTime);

            // The HUD shows only while playing; MainMenu and Paused get the overlay drawn over the
            // still-rendered scene.
            if (_screenState == GameScreenState.Playing)
            {
                DrawHud(g, W, H);
            }
            else
            {
                DrawMenuOverlay(g, W, H);
            }
        }

        /// <summary>
        /// Recounts adults and ducklings on every paint using the same 0.55 age threshold as the
        /// feather colour.
        /// </summary>
        private void DrawHud(Graphics g, int w, int h)
        {
            // HUD Panel Background
            using (SolidBrush bg = new SolidBrush(Color.FromArgb(135, 15, 22, 18)))
            {
                using (Font titleFont = new Font("Segoe UI", 10.5f, FontStyle.Bold))
                using (Font statsFont = new Font("Segoe UI", 9f))
                {
                    g.FillRectangle(bg, 14, 14, 330, 122);
                    
                    int adultsCount = 0;
                    int ducklingsCount = 0;
                    for (int i = 0; i < _ducks.Count; i++)
                    {
                        if (_ducks[i].Age < 0.55f) ducklingsCount++;
                        else adultsCount++;
                    }

                    g.DrawString("Уток на поляне: " + adultsCount + " (утят: " + ducklingsCount + ")", titleFont, Brushes.White, 24, 22);
                    g.DrawString("Отложено яиц: " + _eggs.Count + " | Вылупилось: " + _ducklingsHatched, statsFont, Brushes.LightGoldenrodYellow, 24, 46);
                    g.DrawString("Подбито уток: " + _ducksHit + " | Разбито яиц: " + _eggsBroken, statsFont, Brushes.LightSalmon, 24, 66);

                    // During any reload, the ammo line shows an orange reloading notice instead of
                    // the shell count.
                    string ammo = (_reloadTimer > 0) ? "ПЕРЕЗАРЯДКА..." : "Патроны в стволах: " + _shells + " / 2";
                    g.DrawString(ammo, titleFont, (_reloadTimer > 0) ? Brushes.Orange : Brushes.LightGreen, 24, 90);

                    g.DrawString("ЛКМ - выстрел | R - перезарядка | ESC - меню | F11 - экран", statsFont, Brushes.Silver, 24, 114);
                }
            }
        }

        /// <summary>
        /// Title and subtitle are placed 125 and 70 px above the Start button, so they follow the
        /// button layout on resize.
        /// </summary>
        private void DrawMenuOverlay(Graphics g, int w, int h)
        {
            using (SolidBrush fadeBg = new SolidBrush(Color.FromArgb(145, 10, 18, 14)))
            {
                g.FillRectangle(fadeBg, 0, 0, w, h);
            }

            using (Font title = new Font("Segoe UI", 26f, FontStyle.Bold))
            using (Font sub = new Font("Segoe UI", 11f))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                string t = (_screenState == GameScreenState.MainMenu) ? "ВЕЧНАЯ 3D ПОЛЯНА УТОК" : "ПАУЗА";
                g.DrawString(t, title, Brushes.White, new RectangleF(0, _btnStartRect.Y - 125, w, 50), sf);

                string s = "Свободная песочница: наблюдайте за ростом утят или стреляйте по уткам и яйцам.\n" +
                           "Окно свободно растягивается мышью, F11 — на весь экран.";
                g.DrawString(s, sub, Brushes.LightGoldenrodYellow, new RectangleF(0, _btnStartRect.Y - 70, w, 50), sf);

                // Buttons
                DrawButton(g, _btnStartRect, (_screenState == GameScreenState.MainMenu) ? "ИГРАТЬ / НАБЛЮДАТЬ" : "ПРОДОЛЖИТЬ");
                DrawButton(g, _btnSoundRect, "ЗВУК: " + (SoundEngine.Enabled ? "ВКЛЮЧЕН" : "ВЫКЛЮЧЕН"));
                DrawButton(g, _btnResetRect, "ОБНОВИТЬ ПОПУЛЯЦИЮ");
                DrawButton(g, _btnExitRect, "ВЫХОД");
            }
        }

        /// <summary>
        /// Hover is read from the live cursor position at paint time; since every tick repaints,
        /// the highlight follows the mouse without a move handler.
        /// </summary>
        private void DrawButton(Graphics g, Rectangle rect, string text)
        {
            Point mouse = PointToClient(Cursor.Position);
            bool hover = rect.Contains(mouse);

            using (SolidBrush b = new SolidBrush(hover ? Color.FromArgb(220, 68, 130, 75) : Color.FromArgb(200, 40, 75, 48)))
            using (Pen p = new Pen(hover ? Color.Gold : Color.FromArgb(160, 220, 220, 220), 2f))
            using (Font f = new Font("Segoe UI", 12f, FontStyle.Bold))
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.FillRectangle(b, rect);
                g.DrawRectangle(p, rect);
                g.DrawString(text, f, Brushes.White, rect, sf);
            }
        }
    }
}
