/*
 * Holds one named string value; the constructor sets Name from n and Value from v.
 */
namespace TelvoVex.UI.Debugger.Logs
{
    public class LogInfo
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public LogInfo(string n, string v)
        {
            this.Name = n;
            this.Value = v;
        }
    }
}
