using System.Reflection;
using IXRERAViewModel;
using System;

namespace IXRERAViewModel
{
   // Created this singleton class to get the version info from the assembly
   class ApplicationAttributes
   {
      /// <summary>
      /// Built by the static field initializer, so the reflection scan runs once per AppDomain,
      /// before GetInstance first returns.
      /// </summary>
      static ApplicationAttributes instance = new ApplicationAttributes();

      public string Title { get; private set; }
      public string CompanyName { get; private set; }
      public string Copyright { get; private set; }
      public string ProductName { get; private set; }
      public string Version { get; private set; }

      public static ApplicationAttributes GetInstance()
      {
         return instance;
      }

      private ApplicationAttributes()
      {
         try
         {
            // Defaults are set before any reflection runs. A null entry assembly, a missing
            // attribute, or an exception part way through then leaves the remaining properties as
            // empty strings.
            this.Title = string.Empty;
            this.CompanyName = string.Empty;
            this.Copyright = string.Empty;
            this.ProductName = string.Empty;
            this.Version = string.Empty;

            // Get version through assembly
            System.Reflection.Assembly SelectedAssembly = Assembly.GetEntryAssembly();

            System.Reflection.AssemblyTitleAttribute titleAtt = null;
            System.Reflection.AssemblyCompanyAttribute companyAtt = null;
            System.Reflection.AssemblyCopyrightAttribute copyRightAtt = null;
            System.Reflection.AssemblyProductAttribute productAtt = null;
            System.Version     version            = null;

            // GetEntryAssembly returns null when the process was started from unmanaged code; in
            // that case only the empty defaults remain.
            if (SelectedAssembly != null)
            {
               object[] myAttributes = SelectedAssembly.GetCustomAttributes(false);

               foreach (Object tempObj in myAttributes)
               {
                  // Exact type equality, not an is-check, is used, so subclasses of these
                  // attributes are ignored; if one attribute type appears twice, the last one seen
                  // wins.
                  Type type = tempObj.GetType();
                  if (type == typeof(System.Reflection.AssemblyTitleAttribute))
                     titleAtt = (AssemblyTitleAttribute)tempObj;
                  if (type == typeof(System.Reflection.AssemblyCompanyAttribute))
                     companyAtt = (AssemblyCompanyAttribute)tempObj;
                  if (type == typeof(System.Reflection.AssemblyCopyrightAttribute))
                     copyRightAtt = (AssemblyCopyrightAttribute)tempObj;
                  if (type == typeof(System.Reflection.AssemblyProductAttribute))
                     productAtt = (AssemblyProductAttribute)tempObj;
               }
               // The version comes from the assembly name, meaning AssemblyVersion, not the file
               // or informational version; ToString yields four parts such as 1.2.0.0.
               version = SelectedAssembly.GetName().Version;
            }

            if (titleAtt != null)
            {
               this.Title = titleAtt.Title;
            }
            if (companyAtt != null)
            {
               this.CompanyName = companyAtt.Company;
            }
            if (copyRightAtt != null)
            {
               this.Copyright = copyRightAtt.Copyright;
            }
            if (productAtt != null)
            {
               this.ProductName = productAtt.Product;
            }
            if (version != null)
            {
               this.Version = version.ToString();
            }
         }
         catch
         {
         }
      }
   }
}
