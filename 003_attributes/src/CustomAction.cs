/*
 * Carries an action's settings as a Base64 string and keeps per-action install state in a file
 * beside the assembly. DotnetActionState is written with BinaryFormatter and read back through a
 * binder that maps type names onto this file's two serializable classes. InstallState builds its
 * file path from the action's Assembly and ActionId, then either loads a dictionary from that SOAP
 * file or starts an empty one. Callers change the dictionary through State and must call Save to
 * write it, or Delete to remove the file.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Configuration.Install;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization.Formatters.Soap;


[Serializable]
public class DotnetActionState
{

    // action id
    public string ActionId;
    // Assemly physical path
    public string Assembly;
    // Action Description for UI
    public string Description;
    // Relative rating for actions - (0 => hard to uninstall; 100 -> easy)
    public int Cost;
    // List of parameters
    public ArrayList Params;

    /// <summary>
    /// Every field starts non-null, so a state that was never filled in still serializes with empty
    /// strings, zero cost and an empty list.
    /// </summary>
    public DotnetActionState()
    { 
        ActionId = "";
        Assembly = "";
        Description = "";
        Cost = 0;
        Params = new ArrayList();
    }

    public static string SerializeState(DotnetActionState currentstate)
    {
        MemoryStream customactionmemstream = new MemoryStream();
        BinaryFormatter actionWriter = new BinaryFormatter( );
        actionWriter.Serialize( customactionmemstream,currentstate );
        // The Base64 text carries the whole object graph, including the Params entries, as one
        // plain string; DeserializeState reverses exactly this encoding.
        return Convert.ToBase64String(customactionmemstream.ToArray());
    }

    public static DotnetActionState DeserializeState(string customactiondata)
    {
        MemoryStream customactionmemstream = new MemoryStream(Convert.FromBase64String(customactiondata));
        BinaryFormatter  actionReader = new BinaryFormatter( );
        // The binder matches on the short type name only and ignores assemblyName, so data written
        // by another assembly still maps onto these local classes.
        actionReader.Binder = new ActionBinder();
        return (DotnetActionState)actionReader.Deserialize(customactionmemstream);
    }
    private class ActionBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName,string typeName)
        {
            if(typeName.Equals(typeof(DotnetActionState).Name))
            {
                return typeof(DotnetActionState);
            }
            if(typeName.Equals(typeof(DotnetActionParam).Name))
            {
                return typeof(DotnetActionParam);
            }
            // Any type name other than the two checked here returns null.
            return null;
        }
    }
} 

// One parameter of an action, carried in DotnetActionState.Params
[Serializable]
public class DotnetActionParam
{
}

/*
 * This class helps you save state that is to be passed between the Install, 
 * Commit, Rollback and Uninstall methods.
 */
class InstallState
{
    private string m_installstatepath;
    private IDictionary m_installstate;

    public InstallState(DotnetActionState actionstate, bool loadstate)
    {
        // For Assembly "C:\app\x.dll" and ActionId "a1", the last separator is at index 6, so the
        // path becomes "C:\app\a1.installstate"; with no separator the index is -1 and the path is
        // just "a1.installstate".
        int directoryLength = 
            actionstate.Assembly.LastIndexOf(Path.DirectorySeparatorChar) + 1;
        string installstatepath = 
            actionstate.Assembly.Substring(0, directoryLength) 
            + actionstate.ActionId + ".installstate";
        m_installstatepath = installstatepath;
        if(loadstate)
        {
            // FileMode.Open throws if the state file does not exist, so loading needs a Save from
            // an earlier step.
            FileStream statefile = 
                new FileStream(installstatepath, FileMode.Open, 
                FileAccess.Read);
            try
            {
                SoapFormatter actionReader = new SoapFormatter();
                m_installstate = 
                    (IDictionary)(actionReader.Deserialize(statefile));
            }
            finally
            {
                statefile.Close();
            }
        }
        else
        {
            m_installstate = new Hashtable();
        }
    }
    public void Save()
    {
        // FileMode.Create replaces any earlier state file at this path.
        FileStream statefile = 
          new FileStream(m_installstatepath,FileMode.Create);
        try
        {
            SoapFormatter actionWriter = new SoapFormatter();
            actionWriter.Serialize(statefile, m_installstate);
        }
        finally
        {
            statefile.Close();
        }
    }
    public void Delete()
    {
        File.Delete(m_installstatepath);
    }
    public IDictionary State
    {

        get
        {
            return m_installstate;
        }
    }
} 
