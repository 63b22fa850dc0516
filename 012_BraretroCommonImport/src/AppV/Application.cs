/*
 * Holds an application's Id, Name and Target in public mutable fields, assigned as given by the
 * constructor without checks.
 */
namespace Braretro.Common.Import.AppV
{
    public class Application
    {
        public string Id;
        public string Name;
        public string Target;

        public Application(string id, string name, string target)
        {
            this.Id = id;
            this.Name = name;
            this.Target = target;
        }
    }
}
