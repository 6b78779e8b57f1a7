// Stand-in for UnityEngine.SceneManagement.SceneManager and Scene (Unity engine): the host runs one scene and
// loads no other, so every root object is in it already and moving one there leaves it as it is.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene();

        public static void MoveGameObjectToScene(GameObject go, Scene scene) { }
    }
}
