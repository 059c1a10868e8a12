namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Список идентификаторов файлов, хранящих результаты заданий приборов
    /// </summary>
    public enum DeviceTaskResultFile
    {
        /// <summary>
        /// Каталог с исходными данными анализатора
        /// </summary>
        SourceDataFolderContent = 0,

        /// <summary>
        /// Файл с результатами задания
        /// </summary>
        TaskResultsFile = 1,

        /// <summary>
        /// Файл с исходными данными результата задания
        /// </summary>
        SourceResultsFile = 2,

        /// <summary>
        /// Файл с обработанными данными результата задания
        /// </summary>
        ProcessedResultsFile = 3,

        /// <summary>
        /// Файл с отфильтрованными данными результата задания
        /// </summary>
        FilteredResultsFile = 4,

        /// <summary>
        /// Файл с пользовательскими настройками обработки физической точки
        /// </summary>
        UserSettingsFile = 5,
    }
}
