/*
 * Draws one frame of a first-person 3D scene onto a GDI+ surface, painting from back to front.
 * Render fills the sky and sun, then the ground, hill ring and lake in that fixed order, so each
 * later layer covers the earlier ones. Eggs, ducks and live particles are collected as
 * depth-tagged drawing closures, sorted far to near and run in that order. The screen-space
 * crosshair and shotgun come last and always sit on top. Projection and near-plane clipping use
 * the same 1.0 depth limit throughout, so anything closer than that is culled or cut away.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace EternalDuckHunt3D
{
    public static class WorldRenderer
    {
        public static void Render(
            Graphics g,
            int w,
            int h,
            Vec3 camPos,
            float yaw,
            float pitch,
            List<Duck> ducks,
            List<Egg> eggs,
            List<Particle> particles,
            float recoilOffset,
            float muzzleFlash,
            float swayTime)
        {
            // Painter's algorithm: nothing here uses a depth buffer, so correctness depends
            // entirely on the call order below.
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // SKY
            using (LinearGradientBrush skyBrush = new LinearGradientBrush(
                new Point(0, 0), new Point(0, Math.Max(10, h)),
                Color.FromArgb(75, 145, 225), Color.FromArgb(185, 225, 250)))
            {
                // The gradient end point is clamped to at least 10 px so its two points stay apart
                // when h is tiny or zero.
                g.FillRectangle(skyBrush, 0, 0, w, h);
            }

            // SUN
            Vec3 sunWorld = new Vec3(-60f, 65f, 160f);
            float sunDepth;
            PointF sunPt = sunWorld.Project(camPos, yaw, pitch, w, h, out sunDepth);
            // Depth 1.0 is the same near limit used for clipping, so the sun is skipped when it is
            // behind or very close to the camera.
            if (sunDepth > 1.0f)
            {
                using (SolidBrush glowBrush = new SolidBrush(Color.FromArgb(70, 255, 250, 200)))
                {
                    // A 110 px translucent halo is drawn first, then a solid 56 px disc is centred
                    // on the same projected point.
                    g.FillEllipse(glowBrush, sunPt.X - 55, sunPt.Y - 55, 110, 110);
                }
                using (SolidBrush sunBrush = new SolidBrush(Color.FromArgb(255, 255, 245, 180)))
                {
                    g.FillEllipse(sunBrush, sunPt.X - 28, sunPt.Y - 28, 56, 56);
                }
            }

            // GROUND PLANE
            DrawGroundPlane(g, w, h, camPos, yaw, pitch);

            // HILLS RING
            DrawHills(g, w, h, camPos, yaw, pitch);

            // LAKE
            DrawLake(g, w, h, camPos, yaw, pitch);

            // DEPTH SORTING AND DRAWING ITEMS
            List<RenderItem> items = new List<RenderItem>();

            // Push Eggs
            foreach (var egg in eggs)
            {
                // Only live objects are queued; the depth > 1 test below drops anything behind the
                // near limit.
                if (!egg.IsAlive) continue;
                float depth;
                // pt and depth are declared inside the loop body, so each lambda captures its own
                // copy rather than the last iteration's values.
                PointF pt = egg.Pos.Project(camPos, yaw, pitch, w, h, out depth);
                if (depth > 1.0f)
                {
                    items.Add(new RenderItem
                    {
                        Depth = depth,
                        DrawAction = () => DrawEgg(g, pt, depth)
                    });
                }
            }

            // Push Ducks
            foreach (var duck in ducks)
            {
                if (!duck.IsAlive) continue;
                float depth;
                PointF pt = duck.Pos.Project(camPos, yaw, pitch, w, h, out depth);
                if (depth > 1.0f)
                {
                    items.Add(new RenderItem
                    {
                        Depth = depth,
                        DrawAction = () => DrawDuck(g, duck, pt, depth, yaw)
                    });
                }
            }

            // Push Particles
            foreach (var p in particles)
            {
                // Particles with no remaining life are skipped before projection.
                if (p.Life <= 0) continue;
                float depth;
                PointF pt = p.Pos.Project(camPos, yaw, pitch, w, h, out depth);
                if (depth > 1.0f)
                {
                    items.Add(new RenderItem
                    {
                        Depth = depth,
                        DrawAction = () => DrawParticle(g, p, pt, depth)
                    });
                }
            }

            // Sort back-to-front
            items.Sort((a, b) => b.Depth.CompareTo(a.Depth));
            // Items are drawn in the order the descending-depth sort left them, so far items are
            // painted first. List.Sort is not stable, so items with equal depth have no fixed
            // relative order.
            for (int i = 0; i < items.Count; i++)
            {
                items[i].DrawAction();
            }

            // FIRST-PERSON SHOTGUN
            DrawShotgun(g, w, h, recoilOffset, muzzleFlash, swayTime);
        }

        /// <summary>
        /// Holds a sort key (camera-space depth) and a deferred draw call, so mixed object types
        /// can share one back-to-front sort.
        /// </summary>
        private struct RenderItem
        {
            public float Depth;
            public Action DrawAction;
        }

        /// <summary>
        /// Converts a world-space polygon to screen points after clipping it against the
        /// camera-space plane Z = nearZ (one Sutherland–Hodgman pass). It returns an empty array
        /// when fewer than 3 vertices survive, and callers test the length before filling.
        /// </summary>
        private static PointF[] ProjectPolygonClipped(Vec3[] worldPts, Vec3 camPos, float yaw, float pitch, int w, int h)
        {
            float nearZ = 1.0f;
            List<Vec3> camPts = new List<Vec3>(worldPts.Length);
            for (int i = 0; i < worldPts.Length; i++)
            {
                camPts.Add(worldPts[i].ToCameraSpace(camPos, yaw, pitch));
            }

            List<Vec3> clipped = new List<Vec3>();
            for (int i = 0; i < camPts.Count; i++)
            {
                Vec3 curr = camPts[i];
                // The edge runs from the previous vertex to the current one, and the index wraps
                // so the first vertex pairs with the last.
                Vec3 prev = camPts[(i + camPts.Count - 1) % camPts.Count];
                bool currIn = curr.Z >= nearZ;
                bool prevIn = prev.Z >= nearZ;

                if (currIn)
                {
                    if (!prevIn)
                    {
                        // Only one endpoint is in front here, so curr.Z differs from prev.Z and
                        // the division is defined. Example: prev.Z = 0 and curr.Z = 3 give t =
                        // 1/3, and the new vertex lands exactly at Z = 1.
                        float t = (nearZ - prev.Z) / (curr.Z - prev.Z);
                        clipped.Add(new Vec3(prev.X + (curr.X - prev.X) * t, prev.Y + (curr.Y - prev.Y) * t, nearZ));
                    }
                    // An inside vertex is kept after any entry-crossing point, which preserves the
                    // winding order.
                    clipped.Add(curr);
                }
                else if (prevIn)
                {
                    // When the edge leaves the visible side, only the exit point is kept and the
                    // outside vertex is dropped.
                    float t = (nearZ - prev.Z) / (curr.Z - prev.Z);
                    clipped.Add(new Vec3(prev.X + (curr.X - prev.X) * t, prev.Y + (curr.Y - prev.Y) * t, nearZ));
                }
            }

            // A fully clipped polygon, or one reduced to a line, cannot be filled.
            if (clipped.Count < 3)
            {
                return new PointF[0];
            }

            // A quad cut by the near plane can come back with 3 to 5 points.
            PointF[] pts = new PointF[clipped.Count];
            for (int i = 0; i < clipped.Count; i++)
            {
                pts[i] = Vec3.ProjectFromCameraSpace(clipped[i], w, h);
            }
            return pts;
        }

        private static void DrawGroundPlane(Graphics g, int w, int h, Vec3 camPos, float yaw, float pitch)
        {
            // The ground is a single 480 × 480 square at height 0 centred on the world origin.
            // Clipping lets it stay drawable while the camera stands on it.
            float extent = 240f;
            Vec3[] planeWorld = new Vec3[]
            {
                new Vec3(-extent, 0f, -extent),
                new Vec3(extent, 0f, -extent),
                new Vec3(extent, 0f, extent),
                new Vec3(-extent, 0f, extent)
            };

            PointF[] screenPts = ProjectPolygonClipped(planeWorld, camPos, yaw, pitch, w, h);
            if (screenPts.Length >= 3)
            {
                using (SolidBrush grassBrush = new SolidBrush(Color.FromArgb(68, 128, 52)))
                {
                    g.FillPolygon(grassBrush, screenPts);
                }
            }
        }

        private static void DrawHills(Graphics g, int w, int h, Vec3 camPos, float yaw, float pitch)
        {
            // The hills form a ring of 48 vertical quads, radius 210, centred at X = 0 and Z = 45.
            int segments = 48;
            float radiusInner = 210f;
            float offsetZ = 45f;

            Vec3[] baseRing = new Vec3[segments];
            Vec3[] peakRing = new Vec3[segments];

            for (int i = 0; i < segments; i++)
            {
                double theta = 2.0 * Math.PI * i / segments;
                float cx = (float)Math.Cos(theta) * radiusInner;
                float cz = offsetZ + (float)Math.Sin(theta) * radiusInner;
                // Mixing two harmonics gives an irregular ridge between 3 and 33 units high.
                // Example: theta = 0 gives 18 + 0 + 6 = 24.
                float peak = 18f + (float)Math.Sin(theta * 5.0) * 9f + (float)Math.Cos(theta * 11.0) * 6f;

                baseRing[i] = new Vec3(cx, 0f, cz);
                // Heights are clamped to at least 6, so the low dips never flatten into the
                // ground.
                peakRing[i] = new Vec3(cx, Math.Max(6f, peak), cz);
            }

            using (SolidBrush hillFill = new SolidBrush(Color.FromArgb(62, 110, 74)))
            using (Pen hillEdge = new Pen(Color.FromArgb(48, 88, 58), 2f))
            {
                // Panels are drawn in index order with no depth sort, so nearer panels may not
                // always cover farther ones.
                for (int i = 0; i < segments; i++)
                {
                    int next = (i + 1) % segments;
                    // The vertex order runs base i, base next, peak next, peak i, which keeps the
                    // quad non-self-intersecting.
                    Vec3[] panel = new Vec3[] { baseRing[i], baseRing[next], peakRing[next], peakRing[i] };
                    PointF[] screenPts = ProjectPolygonClipped(panel, camPos, yaw, pitch, w, h);
                    if (screenPts.Length >= 3)
                    {
                        g.FillPolygon(hillFill, screenPts);
                        // When no vertex is clipped, the last two screen points are the two peaks,
                        // so this line outlines the ridge top.
                        g.DrawLine(hillEdge, screenPts[screenPts.Length - 1], screenPts[screenPts.Length - 2]);
                    }
                }
            }
        }

        private static void DrawLake(Graphics g, int w, int h, Vec3 camPos, float yaw, float pitch)
        {
            int segments = 36;
            Vec3[] lakeWorld = new Vec3[segments];
            for (int i = 0; i < segments; i++)
            {
                double theta = 2.0 * Math.PI * i / segments;
                // The lake is a 36-sided ellipse with X radius 32 and Z radius 22, centred at Z =
                // 58. It is lifted 0.02 units above the ground and also drawn after it, so it
                // appears on top.
                lakeWorld[i] = new Vec3((float)Math.Cos(theta) * 32f, 0.02f, 58f + (float)Math.Sin(theta) * 22f);
            }

            PointF[] screenPts = ProjectPolygonClipped(lakeWorld, camPos, yaw, pitch, w, h);
            if (screenPts.Length >= 3)
            {
                using (SolidBrush waterBrush = new SolidBrush(Color.FromArgb(55, 135, 195)))
                using (Pen shoreEdge = new Pen(Color.FromArgb(145, 130, 85), 3f))
                {
                    g.FillPolygon(waterBrush, screenPts);
                    g.DrawPolygon(shoreEdge, screenPts);
                }
            }
        }

        private static void DrawEgg(Graphics g, PointF pt, float depth)
        {
            // Screen size is 650 / depth pixels per world unit. Example: depth 10 gives scaleF 65,
            // so the egg is about 29 × 40 px. The Math.Max floors keep distant eggs visible.
            float scaleF = 650f / depth;
            float pW = Math.Max(3f, 0.45f * scaleF);
            float pH = Math.Max(4f, 0.62f * scaleF);

            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(70, 0, 0, 0)))
            {
                // The flat shadow straddles pt.Y, while the egg body sits with its bottom edge on
                // pt.Y.
                g.FillEllipse(shadow, pt.X - pW * 0.6f, pt.Y - pH * 0.15f, pW * 1.2f, pH * 0.35f);
            }

            using (SolidBrush eggWhite = new SolidBrush(Color.FromArgb(250, 244, 224)))
            using (Pen outline = new Pen(Color.FromArgb(190, 180, 155), 1.0f))
            {
                g.FillEllipse(eggWhite, pt.X - pW / 2f, pt.Y - pH, pW, pH);
                g.DrawEllipse(outline, pt.X - pW / 2f, pt.Y - pH, pW, pH);
            }
        }

        private static void DrawDuck(Graphics g, Duck duck, PointF pt, float depth, float camYaw)
        {
            float scaleF = 650f / depth;
            float pScale = scaleF * duck.Scale;
            // A duck smaller than 1.5 px on screen is not drawn at all.
            if (pScale < 1.5f) return;

            // The shadow point is moved down by the duck's height times the screen scale, which
            // approximates the ground point beneath it.
            float shadowY = pt.Y + duck.Pos.Y * scaleF;
            float shadW = pScale * 1.4f;
            float shadH = pScale * 0.35f;

            using (SolidBrush shadowColor = new SolidBrush(Color.FromArgb(65, 0, 0, 0)))
            {
                g.FillEllipse(shadowColor, pt.X - shadW / 2f, shadowY - shadH / 2f, shadW, shadH);
            }

            // The velocity is projected onto the camera's sideways axis for the current yaw, and
            // the sign of that value sets whether the duck faces left or right on screen.
            float velX = duck.Vel.X * (float)Math.Cos(camYaw) - duck.Vel.Z * (float)Math.Sin(camYaw);
            int facingDir = (velX >= 0) ? 1 : -1;

            Color bodyColor, headColor;
            // Ducks younger than 0.55 in Age use duckling yellows. Older ducks get male or female
            // plumage.
            if (duck.Age < 0.55f)
            {
                bodyColor = Color.FromArgb(245, 215, 55);
                headColor = Color.FromArgb(255, 228, 75);
            }
            else if (duck.IsMale)
            {
                bodyColor = Color.FromArgb(135, 125, 115);
                headColor = Color.FromArgb(28, 115, 65);
            }
            else
            {
                bodyColor = Color.FromArgb(125, 92, 62);
                headColor = Color.FromArgb(110, 80, 52);
            }

            float bodyW = pScale * 1.45f;
            float bodyH = pScale * 0.85f;
            float headRad = pScale * 0.42f;

            using (SolidBrush bodyBrush = new SolidBrush(bodyColor))
            {
                g.FillEllipse(bodyBrush, pt.X - bodyW / 2f, pt.Y - bodyH, bodyW, bodyH);
            }

            // The head is offset 42% of the body width toward the facing side and sits just above
            // the body's top edge.
            float hX = pt.X + (facingDir * (bodyW * 0.42f));
            float hY = pt.Y - (bodyH * 1.05f);

            using (SolidBrush headBrush = new SolidBrush(headColor))
            {
                g.FillEllipse(headBrush, hX - headRad, hY - headRad, headRad * 2f, headRad * 2f);
            }

            PointF[] beakPts = new PointF[]
            {
                new PointF(hX + facingDir * headRad * 0.7f, hY - headRad * 0.2f),
                new PointF(hX + facingDir * headRad * 1.65f, hY + headRad * 0.05f),
                new PointF(hX + facingDir * headRad * 0.7f, hY + headRad * 0.35f)
            };
            using (SolidBrush beakBrush = new SolidBrush(Color.FromArgb(240, 155, 25)))
            {
                g.FillPolygon(beakBrush, beakPts);
            }

            float eyeRad = Math.Max(1.5f, headRad * 0.28f);
            g.FillEllipse(Brushes.Black, hX + facingDir * headRad * 0.2f - eyeRad / 2f, hY - headRad * 0.25f, eyeRad, eyeRad);

            float flapY = 0f;
            // Only flying or jumping ducks flap. The wing tip swings by up to 0.9 body heights
            // with sin(WingPhase).
            if (duck.State == DuckState.Flying || duck.State == DuckState.Jumping)
            {
                flapY = (float)Math.Sin(duck.WingPhase) * bodyH * 0.9f;
            }

            PointF[] wingPts = new PointF[]
            {
                new PointF(pt.X - facingDir * bodyW * 0.1f, pt.Y - bodyH * 0.65f),
                new PointF(pt.X - facingDir * bodyW * 0.45f, pt.Y - bodyH * 0.45f),
                new PointF(pt.X - facingDir * bodyW * 0.15f, pt.Y - bodyH * 0.55f - flapY)
            };
            // The wing colour is the body colour darkened by 25 per channel, with each channel
            // clamped at 0.
            Color wingCol = Color.FromArgb(Math.Max(0, bodyColor.R - 25), Math.Max(0, bodyColor.G - 25), Math.Max(0, bodyColor.B - 25));
            using (SolidBrush wingBrush = new SolidBrush(wingCol))
            {
                g.FillPolygon(wingBrush, wingPts);
            }
        }

        private static void DrawParticle(Graphics g, Particle p, PointF pt, float depth)
        {
            float scaleF = 650f / depth;
            if (p.IsRipple)
            {
                // Progress runs from 0 at spawn to 1 when Life reaches 0. Example: at half life,
                // progress is 0.5, the ring is 1.85 × scaleF wide and alpha is 70.
                float progress = 1.0f - (p.Life / p.MaxLife);
                float expansion = (0.6f + progress * 2.5f) * scaleF;
                // The ring's height is 35% of its width, so it reads as a flat ripple on the
                // water.
                float wH = expansion * 0.35f;
                int alphaV = (int)((1.0f - progress) * 140f);
                using (Pen rp = new Pen(Color.FromArgb(Math.Max(0, alphaV), 220, 245, 255), 1.5f))
                {
                    g.DrawEllipse(rp, pt.X - expansion / 2f, pt.Y - wH / 2f, expansion, wH);
                }
            }
            else
            {
                // Non-ripple particles are discs at least 2 px wide, in the particle's own colour.
                float size = Math.Max(2f, 0.28f * scaleF);
                using (SolidBrush sb = new SolidBrush(p.Col))
                {
                    g.FillEllipse(sb, pt.X - size / 2f, pt.Y - size / 2f, size, size);
                }
            }
        }

        private static void DrawShotgun(Graphics g, int w, int h, float recoil, float flash, float swayTime)
        {
            int cx = w / 2;
            int cy = h / 2;

            // The crosshair is a 36 px ring with four ticks that reach from 10 to 26 px off
            // centre.
            using (Pen crosshair = new Pen(Color.FromArgb(210, 255, 255, 255), 2.0f))
            {
                g.DrawEllipse(crosshair, cx - 18, cy - 18, 36, 36);
                g.DrawLine(crosshair, cx - 26, cy, cx - 10, cy);
                g.DrawLine(crosshair, cx + 10, cy, cx + 26, cy);
                g.DrawLine(crosshair, cx, cy - 26, cx, cy - 10);
                g.DrawLine(crosshair, cx, cy + 10, cx, cy + 26);
            }

            // Sway moves the gun along a loop up to 6 px sideways. Vertical sway uses |sin| so it
            // only pushes down, and recoil adds 45 px of drop per unit.
            float swayX = (float)Math.Cos(swayTime * 1.8f) * 6f;
            float swayY = (float)Math.Abs(Math.Sin(swayTime * 1.8f)) * 5f + (recoil * 45f);

            // (x1, y1) anchors the gun's rear below the bottom-right of the screen. (x2, y2) is
            // the muzzle near the centre, which moves less because of the 0.4 and 0.6 sway
            // factors.
            float x1 = w * 0.66f + swayX;
            float y1 = h + 20f + swayY;
            float x2 = cx + 38f + (swayX * 0.4f);
            float y2 = cy + 68f + (swayY * 0.6f);

            // The flash is drawn before the stock and barrels so the gun covers its near edge. Its
            // radius and alpha scale with the flash value; for example, 0.5 gives radius 47.5 and
            // alphas 90 and 115.
            if (flash > 0.01f)
            {
                float flashRad = 95f * flash;
                using (SolidBrush outerFlash = new SolidBrush(Color.FromArgb((int)(180f * flash), 255, 160, 20)))
                using (SolidBrush innerFlash = new SolidBrush(Color.FromArgb((int)(230f * flash), 255, 250, 190)))
                {
                    g.FillEllipse(outerFlash, x2 - flashRad, y2 - flashRad, flashRad * 2f, flashRad * 2f);
                    g.FillEllipse(innerFlash, x2 - flashRad * 0.5f, y2 - flashRad * 0.5f, flashRad, flashRad);
                }
            }

            PointF[] stockPts = new PointF[]
            {
                new PointF(x1 - 35f, y1),
                new PointF(x1 + 55f, y1),
                new PointF(x2 + 26f, y2 + 65f),
                new PointF(x2 - 22f, y2 + 65f)
            };
            using (SolidBrush stockBrush = new SolidBrush(Color.FromArgb(115, 62, 28)))
            {
                g.FillPolygon(stockBrush, stockPts);
            }

            using (Pen barrelPen = new Pen(Color.FromArgb(45, 50, 58), 22f))
            using (Pen rimPen = new Pen(Color.FromArgb(95, 105, 115), 4f))
            {
                barrelPen.StartCap = LineCap.Round;
                barrelPen.EndCap = LineCap.Round;
                // The two barrels are 22 px round-capped lines from the rear anchor to either side
                // of the muzzle. The thinner rim lines over them act as highlights.
                g.DrawLine(barrelPen, x1 - 8f, y1 - 30f, x2 - 9f, y2);
                g.DrawLine(barrelPen, x1 + 14f, y1 - 30f, x2 + 9f, y2);
                g.DrawLine(rimPen, x1 - 10f, y1 - 30f, x2 - 10f, y2);
                g.DrawLine(rimPen, x1 + 12f, y1 - 30f, x2 + 8f, y2);
            }
        }
    }
}
