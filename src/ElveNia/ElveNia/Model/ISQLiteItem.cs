namespace ElveNia.Model
{
    /// <summary>
    /// 存入SQLite的数据项
    /// </summary>
    interface ISQLiteItem
    {
    }
}
