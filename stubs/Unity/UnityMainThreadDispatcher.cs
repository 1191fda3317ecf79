// Replacement for the UnityMainThreadDispatcher script (outside code): actions enqueued from any
// thread run in Update on the main thread.
using System;
using System.Collections.Concurrent;
using UnityEngine;

public class UnityMainThreadDispatcher : MonoBehaviour
{
    static UnityMainThreadDispatcher instance;
    readonly ConcurrentQueue<Action> actions = new ConcurrentQueue<Action>();

    public static UnityMainThreadDispatcher Instance => instance;

    void Awake()
    {
        if (instance == null)
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (instance != this)
        {
            Destroy(gameObject);
        }
    }

    public void Enqueue(Action action) => actions.Enqueue(action);

    void Update()
    {
        while (actions.TryDequeue(out Action a))
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
