/*
 * Owns every installer page and switches the main window between them. The constructor builds the
 * page set, then queues the welcome page. Each NextPage or ErrorPage request is queued as a
 * delegate on nextPageEventQueue. Running that delegate looks up the page, sets the window content
 * through the window's dispatcher and prepares the page on its own dispatcher; if the page asks
 * for it, DoWork then runs on the thread pool. Which pages exist depends on custom parameters of
 * the loaded product instruction.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using InstGlobal.Queues;
using InstHostWpf.Services;
using InstInterface;
using SupportLib;

namespace InstHostWpf.Forms
{
    public class PageControl
    {
        /// <summary>
        /// Registered pages by name; asking for a name not added for the current variant throws
        /// KeyNotFoundException in SetCurrentPage.
        /// </summary>
        private Dictionary<PageName, IPage> pages;

        private InstallationWindow parent;

        public IPage CurrentPage { get; private set; }
        public PageName CurrentPageName { get; private set; }
        public IProductInstallInstruction CurrentProduct { get; private set; }

        /// <summary>
        /// Dispatcher of the current page, refreshed by SetCurrentPage and used to call Prepare.
        /// </summary>
        private Dispatcher dispatcher;

        /// <summary>
        /// Dispatcher that owns the parent window; used for every Content swap.
        /// </summary>
        private Dispatcher windowDispatcher;

        private DefaultEventQueue nextPageEventQueue;

        /// <summary>
        /// Any exception while building pages ends the process with exit code 1 before the queue
        /// exists; the welcome page is requested only after all pages are registered.
        /// </summary>
        public PageControl(InstallationWindow parent, Dispatcher dispatcher)
        {
            this.parent = parent;
            this.windowDispatcher = dispatcher;
            try
            {
                Logger.Write("Инициализация страниц");
                this.pages = new Dictionary<PageName, IPage>();
                AddPages();

            }
            catch (Exception e)
            {
                Logger.Write("Ошибка инициализации страниц: ", e);
                Environment.Exit(1);
            }
            this.nextPageEventQueue = new DefaultEventQueue("NextPageEventQueue", 30);
            this.NextPage(PageName.PageWelcome, null);
            

        }

        public void NextPage(PageName page, object addParam = null)
        {
            Logger.Write("Переход на страницу " + page.ToString());
            // A PageError request through this path is dropped; the error page is shown only
            // through ErrorPage, which supplies its info.
            nextPageEventQueue.Enqueue(delegate
            {
                if (page == PageName.PageError)
                {
                    return;
                }
                this.SetCurrentPage(page);
                windowDispatcher.Invoke(() => parent.Content = CurrentPage);
                dispatcher.Invoke(delegate
                {
                    CurrentPage.Prepare(addParam);
                });
                if (CurrentPage.IsWorkNeeded())
                {
                    Task.Run(delegate
                    {
                        CurrentPage.DoWork();
                    });
                }
            });
        }
        /// <summary>
        /// The error page is reset before it receives the new info and the sender name.
        /// </summary>
        public void ErrorPage(PageName sender, ErrorPageInfo info)
        {
            nextPageEventQueue.Enqueue(delegate
            {
                this.SetCurrentPage(PageName.PageError);
                IPage page = this.CurrentPage;
                if (!(page is ErrorPage errorPage))
                {
                    return;
                }
                windowDispatcher.Invoke(() => parent.Content = errorPage);
                errorPage.ResetState();
                errorPage.SetError(info, sender);
                if (errorPage.IsWorkNeeded())
                {
                    Task.Run(delegate
                    {
                        errorPage.DoWork();
                    });
                }
            });
        }

        /// <summary>
        /// The install page is added first because instruction loading needs it as the instruction
        /// processor, and CurrentProduct can only be read after loading. IsFreeDemo and
        /// IsDemoWithLicense pick the page set: a free demo adds no login pages; a demo with
        /// license adds demo registration and login and flags the service; any other value adds the
        /// full set, including the products, license and uninstall pages.
        /// </summary>
        private void AddPages()
        {
            pages.Add(PageName.PageInstall, new InstallationPage(this));
            try
            {
                Logger.Write("Загрузка инструкций");
                InstructionLoader.GetInstance().LoadSoftInstructions((IProductInstallInstructionProcessor)pages[PageName.PageInstall]);
            }
            catch(Exception e)
            {
                Logger.Write("Ошибка загрузки инструкций", e);
                parent.Close();
            }
            this.CurrentProduct = InstructionLoader.GetInstance().product;
            this.pages.Add(PageName.PageWelcome, new WelcomePage(this));
            this.pages.Add(PageName.PageInspect, new SoftwareInspectionPage(this));
            this.pages.Add(PageName.PageInstallPath, new InstallPathPage(this));
            this.pages.Add(PageName.PageExternalAssemblies, new ExternalAssembliesPage(this));
            this.pages.Add(PageName.PageSuccess, new SuccessPage(this));
            this.pages.Add(PageName.PageError, new ErrorPage(this));
            if(CurrentProduct.GetCustomParam("IsFreeDemo")!="true")
            {
                if (CurrentProduct.GetCustomParam("IsDemoWithLicense") == "true")
                {
                    this.pages.Add(PageName.PageRegistration, new RegistrationPageDemo(this));
                    this.pages.Add(PageName.PageLogin, new LoginPageDemo(this));
                    AuthorizationService.GetInstance().DemoWithLicense = true;
                }
                else
                {
                    this.pages.Add(PageName.PageRegistration, new RegistrationPageDemo(this));
                    this.pages.Add(PageName.PageProducts, new ProductsPage(this));
                    this.pages.Add(PageName.PageLogin, new LoginPage(this));
                    this.pages.Add(PageName.PageLicense, new LicensePage(this));
                    this.pages.Add(PageName.PageUninstall, new UninstallOptions(this));
                }
            }
        }

        /// <summary>
        /// In silent mode, any move to or from the error page calls
        /// SilentInstallerService.ExitWithError. The dispatcher comes from casting the page to a
        /// WPF Page.
        /// </summary>
        private void SetCurrentPage(PageName page)
        {
            if (InstInterface.SilentInstallerService.IsSilentMode)
            {
                if (page == PageName.PageError || CurrentPageName == PageName.PageError)
                {
                    InstInterface.SilentInstallerService.ExitWithError("Произошёл переход на ErrorPage.", false);
                }
            }
            Logger.Write("Переход на страницу: "+ page.ToString());
            this.CurrentPage = pages[page];
            dispatcher = (CurrentPage as Page).Dispatcher;
            this.CurrentPageName=page;
        }
        /// <summary>
        /// Closes the window and then ends the process with code 1.
        /// </summary>
        public void ExitWithError()
        {
            this.parent.Close();
            Environment.Exit(1);
        }
    }
}
