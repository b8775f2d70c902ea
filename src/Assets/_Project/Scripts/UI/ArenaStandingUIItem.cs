/*
 * Fills one standings row: it writes the rank, name, points and a wins-draws-losses line, loads
 * the pet icon by id, and tints the rank text and background by placement.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

// Một dòng trên bảng xếp hạng.
public class ArenaStandingUIItem : MonoBehaviour
{
    [Header("UI References")]
    public TextMeshProUGUI txtRank;
    public TextMeshProUGUI txtPlayerName;
    public Image imgPet;
    public TextMeshProUGUI txtPoints;
    public TextMeshProUGUI txtWL;
    public Image backgroundImage;

    public void Setup(int rank, string playerName, string petId, int points, int wins, int draws, int losses)
    {
        if (txtRank != null) txtRank.text = $"#{rank}";
        if (txtPlayerName != null) txtPlayerName.text = playerName;
        if (txtPoints != null) txtPoints.text = $"{points}đ";
        if (txtWL != null) txtWL.text = $"{wins}T - {draws}H - {losses}B";

        if (imgPet != null && !string.IsNullOrEmpty(petId))
        {
            // If no asset or icon is found under "Pets/<petId>", the row keeps the sprite it
            // already had.
            PetBaseData data = Resources.Load<PetBaseData>("Pets/" + petId);
            if (data != null && data.icon != null) imgPet.sprite = data.icon;
        }

        Color rankColor = Color.white;
        // Ranks 1 to 3 get gold, silver and bronze tints; every other rank stays white.
        if (rank == 1) rankColor = new Color(1f, 0.84f, 0f);
        else if (rank == 2) rankColor = new Color(0.75f, 0.75f, 0.75f);
        else if (rank == 3) rankColor = new Color(0.8f, 0.5f, 0.2f);

        if (txtRank != null) txtRank.color = rankColor;
        if (backgroundImage != null)
        {
            // Ranks 0 or below also take this branch, so rank 0 gets a white background at 0.2
            // alpha.
            if (rank <= 3)
            {
                Color bg = rankColor; bg.a = 0.2f; backgroundImage.color = bg;
            }
            else
            {
                backgroundImage.color = new Color(0f, 0f, 0f, 0.5f);
            }
        }
    }
}
