using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A run of the start's scene, with its own config folder so save slots start empty.
/// </summary>
public abstract class Session : IDisposable
{
    private readonly string m_config = Directory.CreateTempSubdirectory().FullName;
    protected Scene Scene;

    protected Session()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", m_config);
        Scene = new Scene();
    }

    /// <summary>
    /// Types the commands and returns the screen after the last.
    /// </summary>
    protected string Run(params string[] commands)
    {
        foreach (var command in commands)
        {
            Scene.Run(command);
        }
        return Scene.Screen();
    }

    protected static string Markers(string screen)
    {
        return string.Join("\n", screen.Split('\n').Where(line => line.StartsWith("marker")));
    }

    protected Vector3 At(int index)
    {
        return Scene.Marker(index).transform.position;
    }

    public void Dispose()
    {
        Directory.Delete(m_config, true);
    }
}
