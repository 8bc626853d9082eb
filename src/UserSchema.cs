using System;

[Serializable]
public class ExerSchema
{
    // server fields

    public string date;

    // resource fields

    public int attempt;
    public int success;
}

[Serializable]
public class UserSchema
{
    // server fields

    public string regId;
    public string name;
    public string pass;

    // resource fields

    public int gender;

    // property

    public string uniqueDirName { get { return regId + "_" + name; } }
}
