namespace Brimerel.E1.TrayApplication
{
    /// <summary>
    /// Members have no explicit values, so they are numbered from 0 in declaration order:
    /// TFC_ERROR_NO_ERROR is 0, which is also the default of an unassigned field, and
    /// TFC_ERROR_SYSTEM_FAILURE is 12. Inserting or reordering members shifts every later value, so
    /// new ones belong after the last.
    /// </summary>
    public enum E1Error
    {
        /// <summary>
        /// No errors.
        /// </summary>
        TFC_ERROR_NO_ERROR,

        /// <summary>
        /// Dialog not opened.
        /// </summary>
        TFC_ERROR_REMOTE_PROGRAM_NOT_IN_DIALOG,

        /// <summary>
        /// Unknown model.
        /// </summary>
        TFC_ERROR_REMOTE_PROGRAM_MISSING_MODEL,

        /// <summary>
        /// Wrong model.
        /// </summary>
        TFC_ERROR_REMOTE_PROGRAM_WRONG_MODEL,

        /// <summary>
        /// Unknown program.
        /// </summary>
        TFC_ERROR_REMOTE_PROGRAM_MISSING_PROGRAM,

        /// <summary>
        /// Program name required.
        /// </summary>
        TFC_ERROR_REMOTE_PROGRAM_MISSING_PROGRAM_NAME,

        /// <summary>
        /// Can't remove preset.
        /// </summary>
        TFC_ERROR_REMOTE_PROGRAM_CANT_DELETE_PRESET_PROGRAM,

        /// <summary>
        /// Program not found.
        /// </summary>
        TFC_ERROR_REMOTE_PROGRAM_PROGRAM_NOT_FOUND,

        /// <summary>
        /// Invalid index in presets.
        /// </summary>
        TFC_ERROR_REMOTE_PROGRAM_INVALID_PRESETS_INDEX,

        /// <summary>
        /// Invalid index in new program.
        /// </summary>
        TFC_ERROR_REMOTE_PROGRAM_INVALID_NEW_PROGRAM_INDEX,

        /// <summary>
        /// Maximum number of user programs full.
        /// </summary>
        TFC_ERROR_REMOTE_PROGRAM_PROGRAM_SLOTS_FULL,

        /// <summary>
        /// Program name has to be unique.
        /// </summary>
        TFC_ERROR_REMOTE_PROGRAM_PROGRAM_NAME_ALREADY_EXISTS,

        /// <summary>
        /// General system failure, like insufficient memory.
        /// </summary>
        TFC_ERROR_SYSTEM_FAILURE
    }
}
