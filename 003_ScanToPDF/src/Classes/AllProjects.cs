using System.Collections.ObjectModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;

namespace ScanToPDF.Classes
{
    /// <summary>
    /// The projects in the store. Each is a numbered folder under "projects" holding its pages and
    /// a "name.txt" file with its name, so the name survives a restart and goes with the folder.
    /// </summary>
    public class AllProjects
    {
        private const string NameFile = "name.txt";

        public ObservableCollection<ProjectItem> LoadedProjects { get; private set; }

        public AllProjects()
        {
            LoadedProjects = new ObservableCollection<ProjectItem>();
        }

        /// <summary>
        /// Refills LoadedProjects in folder order; a folder without a name file is no project.
        /// </summary>
        public void GetListOfProjects()
        {
            LoadedProjects.Clear();
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                foreach (var folder in store.GetDirectoryNames("projects\\*").OrderBy(f => f.Length).ThenBy(f => f))
                {
                    string path = "projects\\" + folder + "\\" + NameFile;
                    if (!store.FileExists(path))
                        continue;
                    using (var reader = new StreamReader(store.OpenFile(path, FileMode.Open)))
                    {
                        LoadedProjects.Add(new ProjectItem() { ProjectName = reader.ReadToEnd(), ProjectFolder = folder });
                    }
                }
            }
        }

        /// <summary>
        /// Makes the project in a new folder named by the first free number from 1.
        /// </summary>
        public ProjectItem AddNewProject(string name)
        {
            int folder = 1;
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                while (store.DirectoryExists("projects\\" + folder))
                    folder++;
                store.CreateDirectory("projects\\" + folder);
            }
            return AddNewProject(name, folder.ToString());
        }

        /// <summary>
        /// Names an existing folder under "projects" as a project.
        /// </summary>
        public ProjectItem AddNewProject(string name, string folder)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (var writer = new StreamWriter(store.OpenFile("projects\\" + folder + "\\" + NameFile, FileMode.Create)))
                {
                    writer.Write(name);
                }
            }
            var project = new ProjectItem() { ProjectName = name, ProjectFolder = folder };
            LoadedProjects.Add(project);
            return project;
        }

        /// <summary>
        /// Deletes the project's folder with its pages and name.
        /// </summary>
        public void DeleteProject(ProjectItem project)
        {
            string folder = "projects\\" + project.ProjectFolder;
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.DirectoryExists(folder))
                {
                    foreach (var file in store.GetFileNames(folder + "\\*"))
                        store.DeleteFile(folder + "\\" + file);
                    store.DeleteDirectory(folder);
                }
            }
            LoadedProjects.Remove(project);
        }
    }
}
