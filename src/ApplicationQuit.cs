/*
 * Closes the application as soon as this component starts running.
 */
using UnityEngine;

public class ApplicationQuit : MonoBehaviour
{
    void Start()
    {
        Application.Quit();
    }
}
