using UnityEngine;
using Fusion;
using Melritec.Spaces;
using Pritatec;
using Spaces;

/// <summary>
/// Once a room has loaded, spawns one networked quiz at each QuizHolder and makes sure one quiz
/// popup exists.
/// </summary>
public class QuizSpawner : MonoBehaviour
{
    [SerializeField] GameObject quizPrefab;
    [SerializeField] GameObject quizPopupPrefab;

    // Start is called before the first frame update
    void Start()
    {
        // Only the client that set up the room spawns the quizzes; every peer needs the popup.
        FindObjectOfType<RoomController>().OnNewRoomLoaded += () => SpawnQuiz(null);
        FindObjectOfType<RoomController>().OnRoomLoaded += CreatePopup;
    }

    public void SpawnQuiz(string roonName)
    {
        var runner = FindObjectOfType<NetworkRunner>();
        var quizHolder = FindObjectsOfType<QuizHolder>();

        if (quizHolder != null && quizHolder.Length > 0)
        {
            foreach (var quiz in quizHolder)
            {
                // Spawning through the NetworkRunner makes the quiz exist for all session peers.
                var q = runner.Spawn(quizPrefab, quiz.transform.position, quiz.transform.rotation);
                q.transform.SetParent(quiz.transform);
                // The quiz data has to be assigned before UpdateQuiz is called, so the quiz builds
                // from this holder's data.
                q.GetComponent<QuizHandler>().quizData = quiz.quizData;
                q.GetComponent<QuizHandler>().UpdateQuiz();
            }
        }
    }

    void CreatePopup(string roomName)
    {
        // The popup is only created when the room has a quiz and no instance exists yet.
        if (FindObjectsOfType<QuizHolder>().Length > 0)
        {
            if(QuizPopup.Instance == null)
            {
                Instantiate(quizPopupPrefab);
            }
        }
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
