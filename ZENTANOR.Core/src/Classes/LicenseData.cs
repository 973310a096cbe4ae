/*
 * Holds the fields of a license record as strings, with only the activation count typed as an int.
 * Every property is a plain pass-through to its private field. The constructor sets each string
 * field to empty, so no string property reads null on a fresh object, and Activations starts at 0.
 * Because this is a record, two instances compare equal when all thirteen fields match.
 */
namespace ZENTANOR.Core.Classes;

public record LicenseData
{
    private string registeredEmail;
    private string expirationDate;
    private string issueDate;
    private string licenseId;
    private string address1;
    private string address2;
    private string country;
    private string name;
    private string type;
    private string systemId;
    private string lastCommunication;
    /// <summary>
    /// Activations is numeric, while ActivationLimit is kept as a string, so comparing the two
    /// needs a parse by the caller.
    /// </summary>
    private int activations;
    private string activationLimit;
    public string RegisteredEmail
    {
        get
        {
            return registeredEmail;
        }
        set
        {
            registeredEmail = value;
        }
    }

    /// <summary>
    /// Dates are stored as unparsed strings, and no format is checked here.
    /// </summary>
    public string ExpirationDate
    {
        get
        {
            return expirationDate;
        }
        set
        {
            expirationDate = value;
        }
    }

    public string IssueDate
    {
        get
        {
            return issueDate;
        }
        set
        {
            issueDate = value;
        }
    }

    /// <summary>
    /// The lower-case id property reads and writes licenseId. A serializer that maps by property
    /// name sees the name id, not the field's name.
    /// </summary>
    public string id
    {
        get
        {
            return licenseId;
        }
        set
        {
            licenseId = value;
        }
    }

    public string Address1
    {
        get
        {
            return address1;
        }
        set
        {
            address1 = value;
        }
    }

    public string Address2
    {
        get
        {
            return address2;
        }
        set
        {
            address2 = value;
        }
    }

    public string Country
    {
        get
        {
            return country;
        }
        set
        {
            country = value;
        }
    }

    public string Name
    {
        get
        {
            return name;
        }
        set
        {
            name = value;
        }
    }

    public string Type
    {
        get
        {
            return type;
        }
        set
        {
            type = value;
        }
    }

    public string SystemID
    {
        get
        {
            return systemId;
        }
        set
        {
            systemId = value;
        }
    }

    public string LastCommunication
    {
        get
        {
            return lastCommunication;
        }
        set
        {
            lastCommunication = value;
        }
    }

    public int Activations
    {
        get
        {
            return activations;
        }
        set
        {
            activations = value;
        }
    }

    public string ActivationLimit
    {
        get
        {
            return activationLimit;
        }
        set
        {
            activationLimit = value;
        }
    }

    /// <summary>
    /// Only the string fields are set here, and the string properties can still be assigned null
    /// afterwards.
    /// </summary>
    public LicenseData()
    {
        registeredEmail = string.Empty;
        expirationDate = string.Empty;
        issueDate = string.Empty;
        licenseId = string.Empty;
        address1 = string.Empty;
        address2 = string.Empty;
        country = string.Empty;
        name = string.Empty;
        type = string.Empty;
        systemId = string.Empty;
        lastCommunication = string.Empty;
        activationLimit = string.Empty;
    }
}
