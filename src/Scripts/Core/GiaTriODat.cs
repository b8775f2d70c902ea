/*
 * Holds a value of T that an internal override can temporarily mask. While DatDe is in effect,
 * Value returns giaTriDe; BoDe lifts the override. Assigning Value marks the box as assigned and
 * ignores equal values. Otherwise it stores the new value, calls khiDoi, then raises OnChange with
 * the old value, the new value and whether a FishNet server is started. DatBanDau only applies
 * before any assignment. DatTuMang stores silently and reports whether the value changed.
 */
using System;
using System.Collections.Generic;

// Hộp chứa giá trị, báo OnChange khi giá trị đổi.

public sealed class GiaTriODat<T>
{
    private T giaTri;
    private bool daGan;

    private bool coDe;
    private T giaTriDe;
    internal System.Action khiDoi;   // báo khi giá trị đổi

    public event Action<T, T, bool> OnChange;

    public GiaTriODat(T macDinh)
    {
        giaTri = macDinh;
    }

    internal void DatDe(T v)
    {
        coDe = true;
        giaTriDe = v;
    }

    internal void BoDe()
    {
        coDe = false;
        giaTriDe = default;
    }

    public T Value
    {
        get => coDe ? giaTriDe : giaTri;
        set
        {
            daGan = true;
            if (EqualityComparer<T>.Default.Equals(giaTri, value))
                return;

            T cu = giaTri;
            giaTri = value;
            khiDoi?.Invoke();

            bool laServer = FishNet.InstanceFinder.IsServerStarted;
            OnChange?.Invoke(cu, value, laServer);
        }
    }

    internal void DatBanDau(T v)
    {
        if (!daGan) giaTri = v;
    }

    /// <summary>
    /// Unlike the Value setter, this raises neither khiDoi nor OnChange. The caller learns of a
    /// change only from the return value.
    /// </summary>
    internal bool DatTuMang(T v)
    {
        daGan = true;
        if (EqualityComparer<T>.Default.Equals(giaTri, v)) return false;
        giaTri = v;
        return true;
    }

    public override string ToString()
    {
        return Value?.ToString() ?? "";
    }
}
