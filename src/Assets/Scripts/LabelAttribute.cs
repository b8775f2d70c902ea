using System;
using UnityEngine;

/// <summary>
/// Tên hiển thị tiếng Việt cho một ô trong Inspector: <c>[Label("Tốc độ")]</c>.
/// Bản có min/max thì ô số hiện thành thanh kéo trong khoảng đó: <c>[Label("Tỉ lệ", 0f, 1f)]</c>.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class LabelAttribute : PropertyAttribute
{
    public readonly string label;
    public readonly float min, max;
    public readonly bool coKhoang;

    public LabelAttribute(string label)
    {
        this.label = label;
    }

    public LabelAttribute(string label, float min, float max)
    {
        this.label = label;
        this.min = min;
        this.max = max;
        coKhoang = true;
    }
}
