using System;
using System.Collections.Generic;

namespace Braretro.Common.Utility;

public class CaseInsensativeHashSet : HashSet<string>
{
    public CaseInsensativeHashSet() : base(StringComparer.OrdinalIgnoreCase)
    {
    }
}
