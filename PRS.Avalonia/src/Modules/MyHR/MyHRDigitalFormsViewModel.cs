/*
 * Lists the current employee's digital forms and lets them start new ones. The constructor builds
 * a form model restricted to forms whose parent is the current employee, takes the form
 * definitions from the repositories, and adds a plus menu item wired to AddForm. AddForm asks for
 * a definition, fills a new employee form from it and opens it in the shared form host. Clicking
 * an existing form opens that same host on it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;
using PRS.Avalonia.Components;
using PRS.Avalonia.DigitalForms;

namespace PRS.Avalonia.Modules.MyHR
{
    public partial class MyHRDigitalFormsViewModel : ModuleViewModel
    {
        public override string Title => "My Forms";

        [ObservableProperty]
        private EmployeeFormModel _forms;

        [ObservableProperty]
        private DigitalFormModel _digitalForms;

        [ObservableProperty]
        private int _selectedTab;

        public MyHRDigitalFormsViewModel()
        {
            // The filter and cache name are lambdas, so Me.ID is read when the model calls them,
            // not at construction.
            Forms = new EmployeeFormModel(DataAccess,
                () => FilterBuilder.IsEqualTo(Filter<EmployeeForm>.Where(x => x.Parent.ID), Repositories.Me.ID),
                () => DefaultCacheFileName<EmployeeFormShell>());

            DigitalForms = Repositories.DigitalForms();

            PrimaryMenu.Add(new AvaloniaMenuItem(Images.plus, AddForm));
        }

        private async Task<bool> AddForm()
        {
            var form = await FormsList.SelectForm<EmployeeForm, Employee, EmployeeLink>(DigitalForms);
            // A null result means nothing was picked; the method still returns true, with nothing
            // created.
            if(form is null)
                return true;
            
            var newForm = Forms.CreateItem();
            
            newForm.ParentID = Repositories.Me.ID;
            newForm.FormID = form.ID;
            newForm.FormCode = form.Code;
            newForm.FormDescription = form.Description;
            newForm.FormDescriptionExpression = form.DescriptionExpression;
            
            DigitalFormsHostViewModel<EmployeeFormModel, EmployeeFormShell, Employee, EmployeeLink, EmployeeForm>.EditForm(Forms, newForm, Repositories.Me);
            return true;
        }

        protected override async Task<TimeSpan> OnRefresh()
        {
            await Forms.RefreshAsync(false);
            return TimeSpan.Zero;
        }

        [RelayCommand]
        private void FormClicked(EmployeeFormShell shell)
        {
            DigitalFormsHostViewModel<EmployeeFormModel, EmployeeFormShell, Employee, EmployeeLink, EmployeeForm>.EditForm(Forms, shell, Repositories.Me);
        }
    }
}
