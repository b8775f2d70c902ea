/*
 * Each frame, mirrors the world boss onto an HP slider and a name label. While the manager exists
 * and reports the boss active, both are shown and refreshed from its data; otherwise both are
 * hidden.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class WorldBossFloatingUI : MonoBehaviour
{
    public Slider hpSlider;
    public TextMeshProUGUI txtName;
    
    void Update()
    {
        // The null check comes first so that reading isBossActive never dereferences a missing
        // manager.
        if (WorldBossManager.Instance != null && WorldBossManager.Instance.isBossActive.Value)
        {
            if (hpSlider != null)
            {
                if (!hpSlider.gameObject.activeSelf)
                {
                    hpSlider.gameObject.SetActive(true);
                }
                // The maximum is set before the value so that the slider clamps current HP against
                // full HP. For example, with 1000 max and 250 current, the bar shows a quarter.
                hpSlider.maxValue = WorldBossManager.Instance.bossData.hp;
                hpSlider.value = WorldBossManager.Instance.currentHp.Value;
            }
            
            if (txtName != null)
            {
                if (!txtName.gameObject.activeSelf)
                {
                    txtName.gameObject.SetActive(true);
                }
                txtName.text = WorldBossManager.Instance.bossData.bossName;
            }
        }
        else
        {
            if (hpSlider != null && hpSlider.gameObject.activeSelf)
            {
                hpSlider.gameObject.SetActive(false);
            }
            if (txtName != null && txtName.gameObject.activeSelf)
            {
                txtName.gameObject.SetActive(false);
            }
        }
    }
}
