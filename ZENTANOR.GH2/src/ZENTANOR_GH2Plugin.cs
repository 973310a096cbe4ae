/*
 * Rhino plugin whose constructor stores each newly created object in the static Instance property.
 */
namespace ZENTANOR.GH2;

///<summary> Rhino assembly plugin.</summary>
public class ZENTANOR_GH2Plugin : Rhino.PlugIns.PlugIn {
  public ZENTANOR_GH2Plugin() {
    Instance = this;
  }
  
  public static ZENTANOR_GH2Plugin? Instance { get; private set; }
}
