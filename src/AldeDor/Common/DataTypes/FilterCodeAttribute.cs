/*
 * Method-only attribute that stores a single filter-code character, read back through Code.
 */
using System;

namespace Common.DataTypes
{
    /// <summary>
    /// データ取得系メソッドすべてに付加する属性．フィルタコードを表す文字を登録
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class FilterCodeAttribute : Attribute
    {
        public char Code { get; }
        public FilterCodeAttribute(char code)
        {
            Code = code;
        }
    }
}
