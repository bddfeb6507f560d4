/*
 * Stores three strings, naming a casting script file, its ID and a clip file, each exposed through
 * a plain get/set property.
 */
namespace SeldaDex
{
    public class CastingScript
    {
        /// <summary>
        /// Each field starts as an empty string, so reads before any assignment never return null.
        /// </summary>
        public CastingScript()
        {
            m_scriptFile = "";
            m_scriptID = "";
            m_clipFile = "";
        }

        private string m_scriptFile;
        public string ScriptFile
        {
            get { return m_scriptFile; }
            set
            {
                m_scriptFile = value;
            }
        }
        private string m_scriptID;
        public string ScriptID
        {
            get { return m_scriptID; }
            set
            {
                m_scriptID = value;
            }
        }
        private string m_clipFile;
        public string ClipFile
        {
            get { return m_clipFile; }
            set
            {
                m_clipFile = value;
            }
        }
    }
}
