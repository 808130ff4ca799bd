using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

public class StartupManager : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] private string mainSceneName = "Main_XR_Fusion";
    [SerializeField] private float minimumSplashScreenTime = 0.0f;

    [Header("UI References")]
    [SerializeField] private Slider loadingBar;       // Optional: a slider for progress
    [SerializeField] private TextMeshProUGUI progressText;             // Optional: show percentage

    void Start()
    {
        if (loadingBar != null)
        {
            loadingBar.value = 0f;
        }
        if (progressText != null)
        {
            progressText.text = "0%";
        }

        StartCoroutine(LoadMainScene());
    }

    private IEnumerator LoadMainScene()
    {
        // LoadSceneAsync loads in single mode, replacing the startup scene on activation.
        AsyncOperation asyncLoad = SceneManager.LoadSceneAsync(mainSceneName);
        // With activation held back, progress stops near 0.9 and isDone stays false until
        // activation is allowed.
        asyncLoad.allowSceneActivation = false; // Prevent activation until fully ready
        float startTime = Time.time;
        float elapsedTime = 0f;

        while (!asyncLoad.isDone)
        {
            // Calculate how long we've been waiting
            elapsedTime = Time.time - startTime;

            // Calculate progress (asyncLoad.progress goes from 0 to ~0.9 before sceneActivation)
            float progress = Mathf.Clamp01(asyncLoad.progress / 0.9f);

            // Update UI (optional)
            if (loadingBar != null)
            {
                loadingBar.value = progress;
            }
            if (progressText != null)
            {
                progressText.text = $"{Mathf.Round(progress * 100)}%";
            }

            // Only allow scene activation if:
            // 1. Loading is complete (progress >= 0.9)
            // 2. Minimum splash time has passed
            if (asyncLoad.progress >= 0.9f && elapsedTime >= minimumSplashScreenTime)
            {
                asyncLoad.allowSceneActivation = true;
            }

            // Wait for next frame
            yield return null;
        }

        // Runs after the main scene became active, so GetActiveScene in UnloadStartupScene returns
        // the main scene, not the startup one.
        StartCoroutine(UnloadStartupScene());
    }

    private IEnumerator UnloadStartupScene()
    {
        Scene startupScene = SceneManager.GetActiveScene();

        // Only unload after main scene is fully loaded
        AsyncOperation unloadOperation = SceneManager.UnloadSceneAsync(startupScene);

        while (!unloadOperation.isDone)
        {
            yield return null;
        }

        Debug.Log("Startup scene unloaded");
    }

}
