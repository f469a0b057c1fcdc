/*
 * Movement modes for a duck; ambient spawns in GameForm start as Flying.
 */
namespace EternalDuckHunt3D
{
    public enum DuckState
    {
        Walking,
        Swimming,
        Jumping,
        Flying
    }
}
