// Stand-in for the Unity engine (UnityEngine): Camera, the players' view (only its transform is used).
namespace UnityEngine
{
    public class Camera : Behaviour { }
}
