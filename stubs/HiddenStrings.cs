/*
 * STAND-IN for the project's own hidden strings (c.sn and the context.clNNNNN fields). The real
 * text is not here and is not decoded: c.sn(id) gives the id's decimal digits and each context
 * field gives its own name, so every caller gets a placeholder that is not the text.
 */
using System.Globalization;

namespace SOLNOTEC
{
    public static class c
    {
        public static string sn(int id) => id.ToString(CultureInfo.InvariantCulture);
    }
}

namespace SOLNOTEC.SDK.Definitions
{
    public static class context
    {
        public static readonly string cl53067 = nameof(cl53067), cl53343 = nameof(cl53343), cl53486 = nameof(cl53486),
            cl53507 = nameof(cl53507), cl53516 = nameof(cl53516), cl53553 = nameof(cl53553), cl53582 = nameof(cl53582),
            cl53735 = nameof(cl53735), cl53741 = nameof(cl53741), cl53742 = nameof(cl53742), cl53807 = nameof(cl53807),
            cl53827 = nameof(cl53827), cl53848 = nameof(cl53848), cl53898 = nameof(cl53898), cl53957 = nameof(cl53957),
            cl54026 = nameof(cl54026), cl54270 = nameof(cl54270), cl54286 = nameof(cl54286), cl54305 = nameof(cl54305),
            cl54324 = nameof(cl54324), cl54361 = nameof(cl54361);
    }
}
