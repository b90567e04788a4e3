// Stand-in for Unity (UnityEngine.SceneManagement), written for JallaFen: src only imports this namespace. Not Unity's code.
namespace UnityEngine.SceneManagement
{
    public class SceneManager
    {
    }
}
