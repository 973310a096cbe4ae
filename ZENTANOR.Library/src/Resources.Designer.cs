namespace ZENTANOR.Library;

[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
[System.Diagnostics.DebuggerNonUserCodeAttribute()]
public class Resources
{
    static System.Resources.ResourceManager resourceMan;

    static System.Globalization.CultureInfo resourceCulture;

    internal Resources() { }

    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    public static System.Resources.ResourceManager ResourceManager
    {
        get
        {
            if (object.ReferenceEquals(resourceMan, null))
            {
                resourceMan = new System.Resources.ResourceManager("ZENTANOR.Library.Resources", typeof(Resources).Assembly);
            }

            return resourceMan;
        }
    }

    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
    public static System.Globalization.CultureInfo Culture
    {
        get => resourceCulture;
        set => resourceCulture = value;
    }

    public static string ABB_IRB120
    {
        get => ResourceManager.GetString("ABB_IRB120", resourceCulture);
    }

    public static string ABB_IRB140
    {
        get => ResourceManager.GetString("ABB_IRB140", resourceCulture);
    }

    public static string ABB_IRB6620
    {
        get => ResourceManager.GetString("ABB_IRB6620", resourceCulture);
    }

    public static string ABB_IRB6700_150_320
    {
        get => ResourceManager.GetString("ABB_IRB6700_150_320", resourceCulture);
    }

    public static string ABB_CRB15000_5_095
    {
        get => ResourceManager.GetString("ABB_CRB15000_5_095", resourceCulture);
    }

    public static string ABB_CRB15000_10_152
    {
        get => ResourceManager.GetString("ABB_CRB15000_10_152", resourceCulture);
    }

    public static string ABB_CRB15000_12_127
    {
        get => ResourceManager.GetString("ABB_CRB15000_12_127", resourceCulture);
    }

    public static string FANUC_LRMate200iD
    {
        get => ResourceManager.GetString("FANUC_LRMate200iD", resourceCulture);
    }

    public static string FANUC_M2000iA_2300
    {
        get => ResourceManager.GetString("FANUC_M2000iA_2300", resourceCulture);
    }

    public static string FANUC_R2000iC_165F
    {
        get => ResourceManager.GetString("FANUC_R2000iC_165F", resourceCulture);
    }

    public static string IGUS_ReBel
    {
        get => ResourceManager.GetString("IGUS_ReBel", resourceCulture);
    }

    public static string IGUS_ReBel03
    {
        get => ResourceManager.GetString("IGUS_ReBel03", resourceCulture);
    }

    public static string LANDALIA_DKP400
    {
        get => ResourceManager.GetString("LANDALIA_DKP400", resourceCulture);
    }

    public static string LANDALIA_DKP500
    {
        get => ResourceManager.GetString("LANDALIA_DKP500", resourceCulture);
    }

    public static string LANDALIA_KL4000
    {
        get => ResourceManager.GetString("LANDALIA_KL4000", resourceCulture);
    }

    public static string LANDALIA_KL4000_Modular
    {
        get => ResourceManager.GetString("LANDALIA_KL4000_Modular", resourceCulture);
    }

    public static string LANDALIA_KP1V500
    {
        get => ResourceManager.GetString("LANDALIA_KP1V500", resourceCulture);
    }

    public static string LANDALIA_KP2HV500
    {
        get => ResourceManager.GetString("LANDALIA_KP2HV500", resourceCulture);
    }

    public static string LANDALIA_KR1000
    {
        get => ResourceManager.GetString("LANDALIA_KR1000", resourceCulture);
    }

    public static string LANDALIA_KR100120P2
    {
        get => ResourceManager.GetString("LANDALIA_KR100120P2", resourceCulture);
    }

    public static string LANDALIA_KR10R11003
    {
        get => ResourceManager.GetString("LANDALIA_KR10R11003", resourceCulture);
    }

    public static string LANDALIA_KR10R1420
    {
        get => ResourceManager.GetString("LANDALIA_KR10R1420", resourceCulture);
    }

    public static string LANDALIA_KR10R14402
    {
        get => ResourceManager.GetString("LANDALIA_KR10R14402", resourceCulture);
    }

    public static string LANDALIA_KR120KR150R31002
    {
        get => ResourceManager.GetString("LANDALIA_KR120KR150R31002", resourceCulture);
    }

    public static string LANDALIA_KR120KR210R27002
    {
        get => ResourceManager.GetString("LANDALIA_KR120KR210R27002", resourceCulture);
    }

    public static string LANDALIA_KR120R1800
    {
        get => ResourceManager.GetString("LANDALIA_KR120R1800", resourceCulture);
    }

    public static string LANDALIA_KR120R3900K
    {
        get => ResourceManager.GetString("LANDALIA_KR120R3900K", resourceCulture);
    }

    public static string LANDALIA_KR120R3900K2
    {
        get => ResourceManager.GetString("LANDALIA_KR120R3900K2", resourceCulture);
    }

    public static string LANDALIA_KR125200
    {
        get => ResourceManager.GetString("LANDALIA_KR125200", resourceCulture);
    }

    public static string LANDALIA_KR12KR20R1810
    {
        get => ResourceManager.GetString("LANDALIA_KR12KR20R1810", resourceCulture);
    }

    public static string LANDALIA_KR150240L110180
    {
        get => ResourceManager.GetString("LANDALIA_KR150240L110180", resourceCulture);
    }

    public static string LANDALIA_KR180KR240R29002
    {
        get => ResourceManager.GetString("LANDALIA_KR180KR240R29002", resourceCulture);
    }

    public static string LANDALIA_KR180R3500K2
    {
        get => ResourceManager.GetString("LANDALIA_KR180R3500K2", resourceCulture);
    }

    public static string LANDALIA_KR200comp
    {
        get => ResourceManager.GetString("LANDALIA_KR200comp", resourceCulture);
    }

    public static string LANDALIA_KR20R3100
    {
        get => ResourceManager.GetString("LANDALIA_KR20R3100", resourceCulture);
    }

    public static string LANDALIA_KR210KR240R2700
    {
        get => ResourceManager.GetString("LANDALIA_KR210KR240R2700", resourceCulture);
    }

    public static string LANDALIA_KR210R31002
    {
        get => ResourceManager.GetString("LANDALIA_KR210R31002", resourceCulture);
    }

    public static string LANDALIA_KR210R3300K
    {
        get => ResourceManager.GetString("LANDALIA_KR210R3300K", resourceCulture);
    }

    public static string LANDALIA_KR22R1610
    {
        get => ResourceManager.GetString("LANDALIA_KR22R1610", resourceCulture);
    }

    public static string LANDALIA_KR250KR300R27002
    {
        get => ResourceManager.GetString("LANDALIA_KR250KR300R27002", resourceCulture);
    }

    public static string LANDALIA_KR3060
    {
        get => ResourceManager.GetString("LANDALIA_KR3060", resourceCulture);
    }

    public static string LANDALIA_KR3070R2100
    {
        get => ResourceManager.GetString("LANDALIA_KR3070R2100", resourceCulture);
    }

    public static string LANDALIA_KR30L16
    {
        get => ResourceManager.GetString("LANDALIA_KR30L16", resourceCulture);
    }

    public static string LANDALIA_KR3605002
    {
        get => ResourceManager.GetString("LANDALIA_KR3605002", resourceCulture);
    }

    public static string LANDALIA_KR3R540
    {
        get => ResourceManager.GetString("LANDALIA_KR3R540", resourceCulture);
    }

    public static string LANDALIA_KR480R3330
    {
        get => ResourceManager.GetString("LANDALIA_KR480R3330", resourceCulture);
    }

    public static string LANDALIA_KR4R600
    {
        get => ResourceManager.GetString("LANDALIA_KR4R600", resourceCulture);
    }

    public static string LANDALIA_KR50R2500
    {
        get => ResourceManager.GetString("LANDALIA_KR50R2500", resourceCulture);
    }

    public static string LANDALIA_KR50R25002
    {
        get => ResourceManager.GetString("LANDALIA_KR50R25002", resourceCulture);
    }

    public static string LANDALIA_KR50R2500CRW
    {
        get => ResourceManager.GetString("LANDALIA_KR50R2500CRW", resourceCulture);
    }

    public static string LANDALIA_KR5arcHW
    {
        get => ResourceManager.GetString("LANDALIA_KR5arcHW", resourceCulture);
    }

    public static string LANDALIA_KR600R2830
    {
        get => ResourceManager.GetString("LANDALIA_KR600R2830", resourceCulture);
    }

    public static string LANDALIA_KR610R1100
    {
        get => ResourceManager.GetString("LANDALIA_KR610R1100", resourceCulture);
    }

    public static string LANDALIA_KR610R11002
    {
        get => ResourceManager.GetString("LANDALIA_KR610R11002", resourceCulture);
    }

    public static string LANDALIA_KR610R900
    {
        get => ResourceManager.GetString("LANDALIA_KR610R900", resourceCulture);
    }

    public static string LANDALIA_KR610R9002
    {
        get => ResourceManager.GetString("LANDALIA_KR610R9002", resourceCulture);
    }

    public static string LANDALIA_KR61620
    {
        get => ResourceManager.GetString("LANDALIA_KR61620", resourceCulture);
    }

    public static string LANDALIA_KR616Arc
    {
        get => ResourceManager.GetString("LANDALIA_KR616Arc", resourceCulture);
    }

    public static string LANDALIA_KR6R1820
    {
        get => ResourceManager.GetString("LANDALIA_KR6R1820", resourceCulture);
    }

    public static string LANDALIA_KR6R18402
    {
        get => ResourceManager.GetString("LANDALIA_KR6R18402", resourceCulture);
    }

    public static string LANDALIA_KR6R700
    {
        get => ResourceManager.GetString("LANDALIA_KR6R700", resourceCulture);
    }

    public static string LANDALIA_KR6R7002
    {
        get => ResourceManager.GetString("LANDALIA_KR6R7002", resourceCulture);
    }

    public static string LANDALIA_KR70R21002
    {
        get => ResourceManager.GetString("LANDALIA_KR70R21002", resourceCulture);
    }

    public static string LANDALIA_KR816R20102
    {
        get => ResourceManager.GetString("LANDALIA_KR816R20102", resourceCulture);
    }

    public static string LANDALIA_KR8R14402ArcHW
    {
        get => ResourceManager.GetString("LANDALIA_KR8R14402ArcHW", resourceCulture);
    }

    public static string LANDALIA_KR8R1620
    {
        get => ResourceManager.GetString("LANDALIA_KR8R1620", resourceCulture);
    }

    public static string LANDALIA_KR90KR120R2900
    {
        get => ResourceManager.GetString("LANDALIA_KR90KR120R2900", resourceCulture);
    }

    public static string LANDALIA_KR90KR150R3700K
    {
        get => ResourceManager.GetString("LANDALIA_KR90KR150R3700K", resourceCulture);
    }

    public static string LANDALIA_KR90KR270R2500
    {
        get => ResourceManager.GetString("LANDALIA_KR90KR270R2500", resourceCulture);
    }

    public static string LANDALIA_KR90KR270R2700
    {
        get => ResourceManager.GetString("LANDALIA_KR90KR270R2700", resourceCulture);
    }

    public static string LANDALIA_KR90KR270R3100
    {
        get => ResourceManager.GetString("LANDALIA_KR90KR270R3100", resourceCulture);
    }

    public static string LANDALIA_LBR12R1260
    {
        get => ResourceManager.GetString("LANDALIA_LBR12R1260", resourceCulture);
    }

    public static string LANDALIA_LBR3R760
    {
        get => ResourceManager.GetString("LANDALIA_LBR3R760", resourceCulture);
    }

    public static string LANDALIA_LBR7R800
    {
        get => ResourceManager.GetString("LANDALIA_LBR7R800", resourceCulture);
    }

    public static string LANDALIA_LBR14R820
    {
        get => ResourceManager.GetString("LANDALIA_LBR14R820", resourceCulture);
    }

    public static string LANDALIA_KR13R9003
    {
        get => ResourceManager.GetString("LANDALIA_KR13R9003", resourceCulture);
    }

    public static string LANDALIA_KR800R28002
    {
        get => ResourceManager.GetString("LANDALIA_KR800R28002", resourceCulture);
    }

    public static string LANDALIA_OALego
    {
        get => ResourceManager.GetString("LANDALIA_OALego", resourceCulture);
    }

    public static string NEURA_LARA_3
    {
        get => ResourceManager.GetString("NEURA_LARA_3", resourceCulture);
    }

    public static string NEURA_MAIRA_M
    {
        get => ResourceManager.GetString("NEURA_MAIRA_M", resourceCulture);
    }

    public static string NEURA_MAV
    {
        get => ResourceManager.GetString("NEURA_MAV", resourceCulture);
    }

    public static string NEURA_MAVplus
    {
        get => ResourceManager.GetString("NEURA_MAVplus", resourceCulture);
    }

    public static string UR_10e  {
        get => ResourceManager.GetString("UR_10e", resourceCulture);
    }

    public static string UR_20 {
        get => ResourceManager.GetString("UR_20", resourceCulture);
    }

    public static string UR_5  {
        get => ResourceManager.GetString("UR_5", resourceCulture);
    }

    public static string UR_3  {
        get => ResourceManager.GetString("UR_3", resourceCulture);
    }

    public static string UR_3e {
        get => ResourceManager.GetString("UR_3e", resourceCulture);
    }

    public static string UR_57e  {
        get => ResourceManager.GetString("UR_57e", resourceCulture);
    }
}
