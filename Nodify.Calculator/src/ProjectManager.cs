/*
 * Holds the current project's state for the whole process. Creating or opening a project sets its
 * name, folder, project file path and database path, with the database named after the project and
 * kept beside its file. Until either call is made, the database path is a relative default.
 */
using System.IO;

namespace Nodify.Calculator;

public static class ProjectManager
{
    public const string ProjectExtension = ".avep";
    public const string ProjectFilter = "API Visual Executor Project (*" + ProjectExtension + ")|*" + ProjectExtension;

    public static string ProjectName { get; private set; } = string.Empty;
    public static string ProjectDirectory { get; private set; } = string.Empty;
    public static string ProjectFilePath { get; private set; } = string.Empty;
    public static string DatabasePath { get; private set; } = "MyData.db";

    public static void CreateProject(string name, string directory)
    {
        ProjectName = name;
        ProjectDirectory = directory;
        ProjectFilePath = Path.Combine(directory, name + ProjectExtension);
        DatabasePath = Path.Combine(directory, name + ".db");

        // The folder is created first so the write succeeds for a new path; an existing folder is
        // left as it is.
        Directory.CreateDirectory(directory);
        File.WriteAllText(ProjectFilePath, $"{{\"name\":\"{name}\"}}");
    }

    public static void OpenProject(string projectFilePath)
    {
        ProjectFilePath = projectFilePath;
        ProjectDirectory = Path.GetDirectoryName(projectFilePath)!;
        ProjectName = Path.GetFileNameWithoutExtension(projectFilePath);
        // Example: opening projects/Calc.avep sets the name Calc and the database path
        // projects/Calc.db.
        DatabasePath = Path.Combine(ProjectDirectory, ProjectName + ".db");
    }
}
