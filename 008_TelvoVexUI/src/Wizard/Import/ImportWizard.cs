/*
 * Sets up the import wizard as a fixed graph of step pages that all share one wizard object, on
 * which the steps leave results such as RepoImageId. The flow starts at import type selection and
 * goes through one of three source pages. The hub source also passes through a runtime install
 * step. All three paths then meet at output folder selection, which branches to a success or a
 * failure page. ImportWizardBase only stores these shared values and whether the import is a
 * prefab.
 */
namespace TelvoVex.UI.Wizard.Import
{
  public class ImportWizardBase : ConfigWizardBase, System.IDisposable
  {
    public bool IsPrefab { get; set; }
    public string RepoImageId { get; set; }
    public string FileExt { get; set; }
    public string PackagePath { get; set; }

    public ImportWizardBase(WizardForm form, bool isPrefab) : base(form)
    {
      IsPrefab = isPrefab;
    }
  }

  public class ImportWizard : ImportWizardBase
  {
    private StepSelectImportType _pageSelectImportType;
    private StepSelectPackageIni _pageSelectPackageIni;
    private StepSelectFromHub _pageSelectFromHub;
    private StepSelectFromLocalRepository _pageSelectFromLocalRepository;
    private Start.StepInstallBraretroRuntime _pageInstallBraretro;
    private StepSelectOutputFolder _pageSelectOutputFolder;
    private StepFinalSuccess _pageFinalSuccess;
    private StepFinalFailure _pageFinalFailure;

    public ImportWizard(WizardForm formWizard) : base(formWizard, false)
    {
      _pageSelectPackageIni = new StepSelectPackageIni(this);
      _pageSelectFromHub = new StepSelectFromHub(this);
      _pageSelectFromLocalRepository = new StepSelectFromLocalRepository(this);
      _pageInstallBraretro = new Start.StepInstallBraretroRuntime(this);
      _pageSelectOutputFolder = new StepSelectOutputFolder(this);
      _pageFinalSuccess = new StepFinalSuccess(this);
      _pageFinalFailure = new StepFinalFailure(this);

      // Built last because it takes the three source pages as arguments, so those pages must
      // already exist at this point.
      _pageSelectImportType = new StepSelectImportType(this, _pageSelectPackageIni, _pageSelectFromHub, _pageSelectFromLocalRepository);
      
      _pageSelectImportType.NextPage = _pageSelectPackageIni;
      _pageSelectPackageIni.NextPage = _pageSelectOutputFolder;
      _pageSelectFromHub.NextPage = _pageInstallBraretro;
      _pageInstallBraretro.NextPage = _pageSelectOutputFolder;
      _pageSelectFromLocalRepository.NextPage = _pageSelectOutputFolder;
      _pageSelectOutputFolder.NextSuccess = _pageFinalSuccess;
      _pageSelectOutputFolder.NextFailure = _pageFinalFailure;

      this.StartPage = _pageSelectImportType;
    }
  }
}
