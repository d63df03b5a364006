namespace ZenmeRa.Utils;

public interface IKeygen
{
    string GetKey(string key);
    string GetSanitizedMachineId();
}
