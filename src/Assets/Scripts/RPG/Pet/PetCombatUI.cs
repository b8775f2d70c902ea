/*
 * Drives one pet's HP and skill-charge bars during a combat replay. Initialize sets both slider
 * ranges and must run first; UpdateHP then animates the HP bar toward each new value, while
 * UpdateSkillCharge sets the charge bar at once.
 */
using UnityEngine;
using UnityEngine.UI;

public class PetCombatUI : MonoBehaviour
{
    [Header("UI Elements")]
    public Slider hpSlider;
    public Slider skillChargeSlider;
    private int maxHp;
    private int requiredSkillCharge;

    private Coroutine hpLerpCoroutine;

    public void Initialize(int maxHp, int requiredCharge)
    {
        this.maxHp = maxHp;
        this.requiredSkillCharge = requiredCharge;

        if (hpSlider != null)
        {
            hpSlider.maxValue = maxHp;
            hpSlider.value = maxHp;
        }

        if (skillChargeSlider != null)
        {
            skillChargeSlider.maxValue = requiredCharge;
            skillChargeSlider.value = 0;
        }
    }

    public void UpdateHP(int currentHp)
    {
        if (hpSlider == null) return;
        
        // Stops any running animation so two coroutines never fight over the slider; the new one
        // starts from the bar's current, possibly mid-animation, value.
        if (hpLerpCoroutine != null) 
            StopCoroutine(hpLerpCoroutine);
            
        hpLerpCoroutine = StartCoroutine(LerpHP(currentHp));
    }

    public void UpdateSkillCharge(int currentCharge)
    {
        if (skillChargeSlider == null) return;
        // Caps the bar at the required charge; for example, a charge of 5 with 3 required shows a
        // full bar of 3.
        skillChargeSlider.value = Mathf.Min(currentCharge, requiredSkillCharge);
    }

    private System.Collections.IEnumerator LerpHP(int targetHp)
    {
        float duration = 0.3f;
        float elapsed = 0f;
        float startValue = hpSlider.value;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            hpSlider.value = Mathf.Lerp(startValue, targetHp, elapsed / duration);
            yield return null;
        }
        // Sets the exact target after the loop ends.
        hpSlider.value = targetHp;
    }
}
