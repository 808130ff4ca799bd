/*
 * Measures frame rate over a timed run that begins when runBenchmark turns true. Update compares
 * runBenchmark with its previous value, so only an off-to-on change starts a run. A run waits
 * three seconds, clears every statistic and sets started. Thirty seconds later it logs min, max,
 * average and 99th-percentile FPS, then clears started. Between those two points Update records
 * each frame's delta time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Benchmarker : MonoBehaviour {

    private List<float> frameTimes = new List<float>();
    private float totalFrameTime;
    private float minFps = float.MaxValue;
    private float maxFps = float.MinValue;
    private int frameCount;
    private float fps99Percentile;
    private float averageFps;
    public bool runBenchmark = false;
    private bool previousRunBenchmark = false;

    bool started;
    
    private void Update() {
        // Edge detection: holding runBenchmark true does not restart the run; it has to go false
        // and then true again.
        if (runBenchmark && !previousRunBenchmark) {
            previousRunBenchmark = runBenchmark;
            StartCoroutine(StartBenchmarkCoroutine());
        } else if (!runBenchmark && previousRunBenchmark) {
            previousRunBenchmark = runBenchmark;
        }

        if (!started)
            return;

        float deltaTime = Time.deltaTime;
        frameTimes.Add(deltaTime);

        float fps = 1.0f / deltaTime;
        minFps = Mathf.Min(minFps, fps);
        maxFps = Mathf.Max(maxFps, fps);

        totalFrameTime += deltaTime;
        frameCount++;
    }

    private IEnumerator StartBenchmarkCoroutine() {
        yield return new WaitForSeconds(3f);

        frameTimes.Clear();
        minFps = float.MaxValue;
        maxFps = float.MinValue;
        totalFrameTime = 0f;
        frameCount = 0;
        fps99Percentile = 0f;
        averageFps = 0f;

        Debug.Log("Starting Benchmark");
        
        StartCoroutine(BenchmarkCoroutine());
        // started is set only after the reset, so frames from the three-second warm-up are never
        // counted.
        started = true;
    }
    private IEnumerator BenchmarkCoroutine() {
        yield return new WaitForSeconds(30f);

        if (totalFrameTime > 0f) {
            // Frames divided by summed seconds, e.g. 1800 frames over 30 s gives 60.
            averageFps = frameCount / totalFrameTime;
        }

        if (frameTimes.Count > 0) {
            frameTimes.Sort();
            // The list is sorted ascending, so this index lands among the slowest frames. For
            // example, 50 frames gives floor(49.5) = 49, the last one. The Min keeps the index
            // inside the list.
            int index = Mathf.FloorToInt(frameTimes.Count * 0.99f);
            fps99Percentile = 1.0f / frameTimes[Mathf.Min(index, frameTimes.Count - 1)];
        }

        Debug.Log($"Benchmark Results:\nMin FPS: {minFps}\nMax FPS: {maxFps}\n" +
            $"Average FPS: {averageFps}\n99th Percentile FPS: {fps99Percentile}");
        started = false;
    }
}
