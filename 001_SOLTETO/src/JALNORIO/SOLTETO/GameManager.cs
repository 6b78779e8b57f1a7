/*
 * Holds the current mode, view or reaction, in one instance kept across scene loads, and tells
 * subscribers through OnStateChanged when the mode really changes. Start asks for view mode, so
 * listeners hear that change only if the serialized starting value was reaction mode.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JALNORIO.SOLTETO
{
    public class GameManager : MonoBehaviour
    {
        public static GameManager Instance { get; private set; }

        [SerializeField] private CurrentStateOfTheGame _currentStateOfTheGame;
        public enum CurrentStateOfTheGame
        {
            ViewMode,
            ReactionMode
        }

        public event System.Action<CurrentStateOfTheGame> OnStateChanged;

        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;

            DontDestroyOnLoad(gameObject);
        }

        private void Start()
        {
            SetStateOfTheGameMode(CurrentStateOfTheGame.ViewMode);
        }

        public void SetStateOfTheGameMode(CurrentStateOfTheGame newState)
        {
            // Setting the mode it already has is ignored and raises no event.
            if (_currentStateOfTheGame == newState) return;

            _currentStateOfTheGame = newState;
            Debug.Log($"切換至狀態: {_currentStateOfTheGame}");

            // 通知所有訂閱者狀態變更
            OnStateChanged?.Invoke(newState);
        }

        public CurrentStateOfTheGame GetCurrentState()
        {
            return _currentStateOfTheGame;
        }
    }
}
