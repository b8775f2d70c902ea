/*
 * Fills one arena match row with both player names, a colored result and each side's pet icon
 * loaded from Resources.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class ArenaMatchUIItem : MonoBehaviour
{
    [Header("UI References")]
    public TextMeshProUGUI txtPlayer1;
    public TextMeshProUGUI txtPlayer2;
    public TextMeshProUGUI txtResult;
    [Header("Pet Images")]
    public Image imgPet1;
    public Image imgPet2;

    public void Setup(string p1, string p2, string resultStr, Color resultColor, string petId1, string petId2)
    {
        if (txtPlayer1 != null) txtPlayer1.text = p1;
        if (txtPlayer2 != null) txtPlayer2.text = p2;
        if (txtResult != null)
        {
            txtResult.text = resultStr;
            txtResult.color = resultColor;
        }

        // Each icon loads from "Pets/" plus the pet id. An empty id, a missing asset or a missing
        // icon leaves the current sprite unchanged.
        if (imgPet1 != null && !string.IsNullOrEmpty(petId1))
        {
            PetBaseData petData = Resources.Load<PetBaseData>("Pets/" + petId1);
            if (petData != null && petData.icon != null) imgPet1.sprite = petData.icon;
        }
        if (imgPet2 != null && !string.IsNullOrEmpty(petId2))
        {
            PetBaseData petData = Resources.Load<PetBaseData>("Pets/" + petId2);
            if (petData != null && petData.icon != null) imgPet2.sprite = petData.icon;
        }
    }
}
