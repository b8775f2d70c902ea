/*
 * Fills one delivery-order row from a DeliveryQuest and wires its buttons to the given
 * PlayerQuestManager. During cooldown the row shows a countdown, a blank reward and disabled
 * buttons. Otherwise it shows one "name xN" line per required item and the gold and EXP reward.
 * Submit and cancel both send the quest's questID to the manager's server RPCs.
 */
using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Một dòng đơn hàng trên bảng giao hàng (prefab questPrefab của DeliveryUIManager).</summary>
public class QuestUIElement : MonoBehaviour
{
    public TextMeshProUGUI txtItems;
    public TextMeshProUGUI txtReward;
    public Button btnSubmit;
    public Button btnCancel;

    public void SetupQuest(DeliveryQuest quest, PlayerQuestManager manager)
    {
        var sb = new StringBuilder();
        if (quest.requiredItems != null)
            foreach (var r in quest.requiredItems) sb.Append(r.itemName).Append(" x").Append(r.amount).Append('\n');
        if (txtItems != null)
        {
            DateTime het;
            // The cooldown end string is parsed with RoundtripKind and compared in UTC. Minutes
            // are truncated and clamped at zero, so 90.7 minutes left shows 90 and a past time
            // shows 0. If the string does not parse, the row shows the generic waiting text
            // instead.
            txtItems.text = quest.isOnCooldown
                ? (DateTime.TryParse(quest.cooldownEndTime, null, System.Globalization.DateTimeStyles.RoundtripKind, out het)
                    ? "Đơn mới sau " + Math.Max(0, (int)(het.ToUniversalTime() - DateTime.UtcNow).TotalMinutes) + " phút" : "Đang chờ đơn mới")
                : sb.ToString().TrimEnd();
        }
        if (txtReward != null) txtReward.text = quest.isOnCooldown ? "" : quest.rewardGold.ToString("N0") + " xu · " + quest.rewardExp + " EXP";
        if (btnSubmit != null)
        {
            btnSubmit.interactable = !quest.isOnCooldown;
            // Clearing listeners before adding matters because SetupQuest can run again on the
            // same row. Without it, one click would fire several RPCs, some for an older quest.
            btnSubmit.onClick.RemoveAllListeners();
            btnSubmit.onClick.AddListener(() => manager.SubmitQuestServerRpc(quest.questID));
        }
        if (btnCancel != null)
        {
            btnCancel.interactable = !quest.isOnCooldown;
            btnCancel.onClick.RemoveAllListeners();
            btnCancel.onClick.AddListener(() => manager.CancelQuestServerRpc(quest.questID));
        }
    }
}
