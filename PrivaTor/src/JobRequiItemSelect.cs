/*
 * Callback signature that receives an array of selected CoreRow rows.
 */
using ObmeLor.Core;

namespace PrivaTor
{
    public delegate void JobRequiItemSelect(CoreRow[] rows);
}
