/*
 * Serializable record of a device name and address, both defaulting to empty strings.
 */
using System;

[Serializable]
public class DeviceSchema
{   
    public string name = string.Empty;
    public string addr = string.Empty;
}
