/*
 * Shows a dialog that creates, renames or copies a workspace profile, depending on the edit type
 * passed in. The constructor centres the dialog on the main window and sets its title. For Update
 * and SaveAs it also pre-fills the name. The save button sends the profile through the API and
 * closes the dialog only when the call reports success. Insert sends a new profile, Update sends
 * the passed profile renamed, and SaveAs sends a new profile that carries the source's ID. Any
 * exception is logged.
 */
using TellaLor.Operations;
using Newtonsoft.Json;
using System.Windows;
using TellaLor.Models;

namespace TellaLor.Pages
{
    public partial class EditWorkspace : Window
    {
        WorkspaceEditType EditType;

        StrikeProfiles Profile;

        public EditWorkspace(WorkspaceEditType type, StrikeProfiles profile)
        {
            InitializeComponent();

            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // CenterOwner positions the dialog relative to Owner, which here is the application's
            // main window.
            this.Owner = Application.Current.MainWindow;

            EditType = type;
            Profile = profile;

            switch (type)
            {
                case WorkspaceEditType.Insert:
                    this.Title = "Creating new workspace";
                    break;
                case WorkspaceEditType.Update:
                    this.Title = "Update workspace name";

                    // Update and SaveAs start from the existing name, while Insert leaves the box
                    // as it comes from the markup.
                    Name.Text = Profile.Name;
                    break;
                case WorkspaceEditType.SaveAs:
                    this.Title = "Creating new workspace";
                    Name.Text = Profile.Name;
                    break;
            }
        }

        private async void btnSaveWorkspace_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (EditType == WorkspaceEditType.Insert)
                {
                    StrikeProfiles profile = new StrikeProfiles();

                    profile.Name = Name.Text;


                    var api = new ApiOperations();

                    var response = await api.SaveWorkspace(profile);
                    // On a false result the dialog stays open without any message, so the user can
                    // change the name and press save again.
                    if (response)
                    {
                        this.Close();
                    }
                }
                else if (EditType == WorkspaceEditType.Update)
                {

                    // This changes the caller's profile object itself, so it keeps the new name
                    // even if the save fails.
                    Profile.Name = Name.Text;

                    var api = new ApiOperations();

                    var response = await api.SaveWorkspace(Profile);
                    if (response)
                    {
                        this.Close();
                    }
                }
                else if (EditType == WorkspaceEditType.SaveAs)
                {

                    StrikeProfiles profile = new StrikeProfiles();

                    profile.Name = Name.Text;
                    // SaveAs builds a fresh object that carries only the typed name and the source
                    // profile's ID, so the source object is not changed.
                    profile.StrikeProfileID = Profile.StrikeProfileID;

                    var api = new ApiOperations();

                    var response = await api.SaveAsWorkspace(profile);
                    if (response)
                    {
                        this.Close();
                    }
                }

            }
            catch (Exception ex)
            {
                // Profile here is the constructor argument. In Insert and SaveAs it is not the
                // object that was sent.
                Globals.LogError(ex, "Error saving workspace " + JsonConvert.SerializeObject(Profile));
            }
        }
    }





}
