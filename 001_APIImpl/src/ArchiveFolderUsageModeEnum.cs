/*
 * Names three ways an archive folder location can be chosen.
 */
namespace API.Impl { 
internal enum ArchiveFolderUsageModeEnum
{
    UseArchiveFolderOfAuthorUserRole,
    UseCentralArchiveOfAuthorGroup,
    UseCustomArchiveFolderPath,
}

}
