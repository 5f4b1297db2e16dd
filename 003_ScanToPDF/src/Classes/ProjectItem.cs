namespace ScanToPDF.Classes
{
    /// <summary>
    /// One project: the name shown in the project menu and its folder under "projects".
    /// </summary>
    public class ProjectItem
    {
        public string ProjectName { get; set; }

        public string ProjectFolder { get; set; }
    }
}
