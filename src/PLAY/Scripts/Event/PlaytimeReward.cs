using System;
using System.Collections.Generic;

// Purpose: Persistent save data for playtime and mailbox progress

[Serializable]
public class PlaytimeSave
{
    public string lastLoginDate;
    public float totalPlayedSeconds;
    public List<MailData> savedMails = new List<MailData>();
    /// <summary>
    /// A plain list, so it does not reject duplicate entries by itself.
    /// </summary>
    public List<int> claimedMilestones = new List<int>();
}
