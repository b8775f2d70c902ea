/*
 * Enum listing three dig outcomes; its default value is Trat.
 */
using UnityEngine;

public enum DigOutcome
{
    Trat,
    RaThe,
    RaBanDo
}
