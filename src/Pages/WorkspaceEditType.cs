/*
 * Tells a workspace edit whether to insert, update or save as.
 */
namespace TellaLor.Pages
{
    public enum WorkspaceEditType
    {
        Insert,
       
        Update,
        SaveAs
        
    }
}
