using ZalviDex.UI.Onboarding;

namespace ZalviDex.UI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Opens the wizard; it opens by itself at startup until it has been finished once.
        /// </summary>
        public Task ShowOnboarding()
        {
            new OnboardingWindow(new OnboardingViewModel(RunCommand)).Show(this);
            return Task.CompletedTask;
        }
    }
}
