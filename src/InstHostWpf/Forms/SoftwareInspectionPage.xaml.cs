/*
 * Checks the shared requirement service against the product being installed, then moves the
 * installer to the step that matches the product's status. The constructor gives the service the
 * single product and a Defined callback. When the service runs that callback, it gathers a warning
 * for each unavailable requirement into messages and clears isSuccess. DoWork starts the check,
 * reads these results and either navigates or shows the warnings.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using InstInterface;
using InstInterface.Requirements;
using SupportLib;
using InstHostWpf.Services;

namespace InstHostWpf.Forms
{
	/// <summary>
	///     Логика взаимодействия для SoftwareInspectionPage.xaml
	/// </summary>
	public partial class SoftwareInspectionPage : Page, IPage
	{
		/// <summary>
		/// Private, so it is reached only through the controller constructor's this() call.
		/// </summary>
		private SoftwareInspectionPage()
		{
			InitializeComponent();
			title.Text = "Подготавливаем установку";
			
		}

		private PageControl control;
		private PageName id;
		/// <summary>
		/// Cleared by the Defined callback and set back to true only in Prepare.
		/// </summary>
		private bool isSuccess=true;
		RequirementService service;
		List<MessageStruct> messages;

		public SoftwareInspectionPage(PageControl control) : this()
		{
			this.control = control;
			id = PageName.PageInspect;
			messages = new List<MessageStruct>();
			service = RequirementService.GetInstance();
			IProductInstallInstruction product = InstructionLoader.GetInstance().product;
			service.Soft = new List<IProductInstallInstruction>() { product };
			service.Defined =() => {
				foreach (var requirement in service.Requirements)
				{
					if (!requirement.IsAvailable)
					{
						isSuccess = false;
						messages.Add(new MessageStruct
						{
							Message = requirement.WarningText,
							ExternalLink = requirement.ExternalLink
						});
					}
				}
			};
		}

		public void DoWork()
		{
			messages.Clear();

			service?.Define();


			IProductInstallInstruction product = InstructionLoader.GetInstance().product;
			// PageInspect is the no-match value: if no status below applies, the page stays where
			// it is on success.
			var nextPage = PageName.PageInspect;

			// Order matters here. Install is tested before the free-demo flag, so a free demo in
			// Install status still goes to the path page. For any other status, the flag sends it
			// straight to installation.
			if (product.Status == ProductInstructionStatusEnum.Install)
				nextPage = PageName.PageInstallPath;
			else if (product.GetCustomParam("IsFreeDemo") == "true")
				nextPage = PageName.PageInstall;
			else if (product.Status == ProductInstructionStatusEnum.Update)
				nextPage = PageName.PageLogin;
			else if (product.Status == ProductInstructionStatusEnum.Delete)
				nextPage = PageName.PageUninstall;
			else if (product.Status == ProductInstructionStatusEnum.Reinstall)
				nextPage = PageName.PageLogin;
			else if (product.Status == ProductInstructionStatusEnum.WaitSelectProduct)
				nextPage = PageName.PageProducts;
			
			if (isSuccess)
			{
                if (nextPage != PageName.PageInspect)
                {
                    control.NextPage(nextPage);
                } 
			}
			else {
				// Failures show a repeatable error page listing every warning; its extra button
				// skips ahead to the page chosen above.
				control.ErrorPage(id, new ErrorPageInfo
				{
					Title = "Ошибка проверки оборудования",
					IsManyMessages=true,
					IsRepeatable=true,
					Messages= messages,
					AdditionalButtonName= "Пропустить",
					AdditionalButtonAction= (o, args) => {
						control.NextPage(nextPage);
					}
				});
			}
		}


		#region IPage


		public bool IsWorkNeeded()
		{
			return true;
		}

		public void Pause()
		{
		}

		public void Continue()
		{
		}

		public void Prepare(object param = null)
		{
			isSuccess = true;
			messages.Clear();
		}
		#endregion
	}
}
