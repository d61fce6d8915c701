namespace RENLAREL.Base
{
    /// <summary>
    /// Note: this is used by the backend logic, the searchserver, the statistics server and the api. The values are stored in the database, so we have to be careful when changing them.
    /// </summary>
    public enum PropertyTypeEnum
    {
        /// <summary>
        /// The numbers are stored, so keep existing values and add new members only with new
        /// numbers.
        /// </summary>
        SimpleString = 0,
        Term = 1,
        Concept = 2
    }
}
