/*
 * Holds a single Unit that notifies through SetProperty when assigned.
 */
using System;

namespace syrarix.Data;

[Serializable]
public class UnitBinding : BindableBase
{
    public UnitBinding()
    {

    }

    private Unit _unit;

    public Unit Unit
    {
        get { return _unit; }
        set { SetProperty(ref _unit, value); }
    }
}  
