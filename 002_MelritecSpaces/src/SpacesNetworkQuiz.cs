using System.Collections;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// Keeps a quiz's state in sync: current* hold the local state that the syncer sends, target*
    /// the state that arrived from the network, which NetworkToLocal takes over.
    /// </summary>
    [RequireComponent(typeof(SpacesNetworkIdentity))]
    public class SpacesNetworkQuiz : SpacesNetworkComponent
    {
        public int currentRandomSeed;
        public int currentQuizAttempts;
        public int currentQuestionIndex;
        public int currentAnswerIndex;

        public int targetRandomSeed;
        public int targetQuizAttempts;
        public int targetQuestionIndex;
        public int targetAnswerIndex;

        public IEnumerator NetworkToLocal()
        {
            yield return null;
            currentRandomSeed = targetRandomSeed;
            currentQuizAttempts = targetQuizAttempts;
            currentQuestionIndex = targetQuestionIndex;
            currentAnswerIndex = targetAnswerIndex;
        }
    }
}
