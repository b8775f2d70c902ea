using UnityEngine;
/// <summary>
/// Data worker farm worker luu vao DB
/// </summary>
[System.Serializable]
public class FarmWorkerSaveData
{
    public string workerId = "";
    public int workerType = 0;
    /// <summary>
    /// Hire and expiry dates store only a day and a month.
    /// </summary>
    public int hireDay;
    public int hireMonth;
    public int expireDay;
    public int expireMonth;
    public string ownerUsername = "";
    public string ownerCharname = "";
    public string plotGroupId = "";
    /// <summary>
    /// Backpack contents are kept as a JSON string; the default "[]" is an empty array.
    /// </summary>
    public string backpackJson = "[]";
}
