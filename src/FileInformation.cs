/*
 * Wraps a file or a directory with IMGUI content built from its name and an optional icon, so a
 * list can draw each entry as a button or a label in the default style or a given one.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class FileInformation
{
    public FileInfo fi;
    public GUIContent gc;

    public FileInformation(FileInfo f)
    {
        fi = f;
        // The label text is taken from the name once, here; every later draw reuses this same
        // GUIContent instead of building a new one.
        gc = new GUIContent(fi.Name);
    }

    public FileInformation(FileInfo f, Texture2D img)
    {
        fi = f;
        gc = new GUIContent(fi.Name, img);
    }

    public bool button()
    {
        // True only in the IMGUI pass where this entry was clicked, so it has to be called from
        // OnGUI code, like every other draw method here.
        return GUILayout.Button(gc);
    }

    public void label()
    {
        GUILayout.Label(gc);
    }

    public bool button(GUIStyle gs)
    {
        return GUILayout.Button(gc, gs);
    }

    public void label(GUIStyle gs)
    {
        GUILayout.Label(gc, gs);
    }
}

public class DirectoryInformation
{
    public DirectoryInfo di;
    public GUIContent gc;

    public DirectoryInformation(DirectoryInfo d)
    {
        di = d;
        gc = new GUIContent(d.Name);
    }
    public DirectoryInformation(DirectoryInfo d, Texture2D img)
    {
        di = d;
        gc = new GUIContent(d.Name, img);
    }

    public bool button()
    {
        return GUILayout.Button(gc);
    }

    public void label()
    {
        GUILayout.Label(gc);
    }

    public bool button(GUIStyle gs)
    {
        return GUILayout.Button(gc, gs);
    }
    public void label(GUIStyle gs)
    {
        GUILayout.Label(gc, gs);
    }
}
