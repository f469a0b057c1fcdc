/*
 * Checks Vec3 projection on an 800x600 view: how a point in front of the camera maps to screen
 * coordinates, how points at or behind the near plane are rejected, and which way positive yaw and
 * pitch turn the view.
 */
using System;
using System.Drawing;
using Xunit;

namespace EternalDuckHunt3D.Tests
{
    public class ProjectionTests
    {
        private static readonly Vec3 Origin = new Vec3(0, 0, 0);

        [Fact]
        public void ProjectsAheadToCentreAndCullsAtTheNearPlane()
        {
            float depth;
            Assert.Equal(new PointF(400, 300), new Vec3(0, 0, 10).Project(Origin, 0, 0, 800, 600, out depth));
            Assert.Equal(10f, depth);

            // Culled points return the (-9999, -9999) marker, but depth is still written, as -5
            // for the point behind the camera.
            Assert.Equal(new PointF(-9999f, -9999f), new Vec3(0, 0, 0.5f).Project(Origin, 0, 0, 800, 600, out depth));
            Assert.Equal(new PointF(-9999f, -9999f), new Vec3(0, 0, -5f).Project(Origin, 0, 0, 800, 600, out depth));
            Assert.Equal(-5f, depth);

            // Here x = 400 + 650 * 2/10 = 530 and y = 300 - 650 * 1/10 = 235, so the scale is 650
            // and screen y grows downward.
            Assert.Equal(new PointF(530, 235), Vec3.ProjectFromCameraSpace(new Vec3(2, 1, 10), 800, 600));
        }

        [Fact]
        public void PositiveYawTurnsRightAndPositivePitchLooksUp()
        {
            float angle = 0.4f, depth;
            // A point turned 0.4 to the right, or raised 0.4, lands back on the screen centre once
            // the camera turns by the same angle.
            Vec3 right = new Vec3((float)Math.Sin(angle), 0, (float)Math.Cos(angle)) * 10f;
            Vec3 above = new Vec3(0, (float)Math.Sin(angle), (float)Math.Cos(angle)) * 10f;

            PointF p = right.Project(Origin, angle, 0, 800, 600, out depth);
            Assert.Equal(400f, p.X, 3);
            Assert.Equal(300f, p.Y, 3);
            p = above.Project(Origin, 0, angle, 800, 600, out depth);
            Assert.Equal(400f, p.X, 3);
            Assert.Equal(300f, p.Y, 3);
        }
    }
}
