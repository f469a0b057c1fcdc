/*
 * Subclass of GameForm that calls its protected input handlers and private tick method directly,
 * so tests run without a message loop or a real timer. Tests supply field names as strings and
 * reach private state with Get and Set.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace EternalDuckHunt3D.Tests
{
    /// <summary>
    /// Feeds input through GameForm's own events and reaches its private state by reflection.
    /// </summary>
    public class TestGameForm : GameForm
    {
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// GameForm itself is queried because reflection on a derived type does not find a base
        /// class's private fields. A wrong name makes GetField return null, which fails at
        /// GetValue.
        /// </summary>
        public T Get<T>(string field) => (T)typeof(GameForm).GetField(field, Private).GetValue(this);

        public void Set(string field, object value) => typeof(GameForm).GetField(field, Private).SetValue(this, value);

        public Point ClientCenter => new Point(ClientSize.Width / 2, ClientSize.Height / 2);

        /// <summary>
        /// Clicks the centre of the button rectangle stored in the field; for example,
        /// Rectangle(100, 200, 50, 20) is clicked at (125, 210).
        /// </summary>
        public void ClickOn(string buttonField)
        {
            Rectangle r = Get<Rectangle>(buttonField);
            LeftClick(new Point(r.X + r.Width / 2, r.Y + r.Height / 2));
        }

        public void LeftClick(Point p) => OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));

        public void Press(Keys key) => OnKeyDown(new KeyEventArgs(key));

        public bool Command(Keys key)
        {
            Message msg = new Message();
            return ProcessCmdKey(ref msg, key);
        }

        /// <summary>
        /// The real cursor is moved, and the event carries (0, 0), so the offset reaches the form
        /// only through Cursor.Position.
        /// </summary>
        public void MoveMouseBy(int dx, int dy)
        {
            Point center = PointToScreen(ClientCenter);
            Cursor.Position = new Point(center.X + dx, center.Y + dy);
            OnMouseMove(new MouseEventArgs(MouseButtons.None, 0, 0, 0, 0));
        }

        public void Tick(int count = 1)
        {
            // OnGameTick is invoked like an event handler, with the form as sender and empty event
            // args, once per requested tick.
            MethodInfo tick = typeof(GameForm).GetMethod("OnGameTick", Private);
            for (int i = 0; i < count; i++)
            {
                tick.Invoke(this, new object[] { this, System.EventArgs.Empty });
            }
        }
    }
}
