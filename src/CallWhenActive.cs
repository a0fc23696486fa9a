/*
 * Invokes callback the first time its object becomes active, then destroys itself, so it runs
 * once.
 */
using System;
using UnityEngine;

public class CallWhenActive : MonoBehaviour
{
    public Action callback;

    public void OnEnable()
    {
        callback?.Invoke();
        Destroy(this);
    }
}
