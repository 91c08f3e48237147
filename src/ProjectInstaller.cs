/*
 * Registers the program as an automatically starting Windows service named DataBaseBakupServer,
 * running under LocalSystem. The RunInstaller attribute lets install tools find this class, and
 * its constructor builds both installers.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace DataBaseBakupServer
{
	[System.ComponentModel.RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		/// <summary>
		/// The service name set on this installer is also the registry key Service1 reads to find
		/// its own folder.
		/// </summary>
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;
		private System.ComponentModel.IContainer components = null;
		
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null )
				components.Dispose();
			base.Dispose( disposing );
		}
		
		#region Windows 窗体设计器生成的代码 
			/// <summary> 
			/// 设计器支持所需的方法 - 不要使用代码编辑器 
			/// 修改此方法的内容。 
			/// </summary> 
			private void InitializeComponent() { 
				this.serviceProcessInstaller1 = new ServiceProcessInstaller();
				this.serviceInstaller1 = new ServiceInstaller();
				// 
				// serviceProcessInstaller1
				// 
				this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
				this.serviceProcessInstaller1.Installers.AddRange(new Installer[] {
																									  this.serviceInstaller1});
				this.serviceProcessInstaller1.Password = null;
				this.serviceProcessInstaller1.Username = null;
				// 
				// serviceInstaller1
				// 
				this.serviceInstaller1.Description = "数据库备份服务程序";
				this.serviceInstaller1.DisplayName = "DataBaseBakupServer";
				this.serviceInstaller1.ServiceName = "DataBaseBakupServer";
				this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
				// 
				// ProjectInstaller
				// 
				this.Installers.AddRange(new Installer[] {
															 this.serviceProcessInstaller1});

			}
		#endregion
		public ProjectInstaller()
		{
			
			InitializeComponent();
		}
	}
}
