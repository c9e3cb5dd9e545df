using System;

namespace Lanralin.Core
{
    /// <summary>A company of the financial statements database; its kind code gives its report kind.</summary>
    public class Company
    {
        public Company(int companyId, string name, string fullName, string kind)
        {
            CompanyId = companyId;
            Name = name;
            FullName = fullName;
            RepKind = string.IsNullOrEmpty(kind) ? ReportKind.Undefined : SaConvert.ToReportKind(kind[0]);
        }

        public int CompanyId { get; private set; }
        public string Name { get; private set; }
        public string FullName { get; private set; }
        public ReportKind RepKind { get; private set; }
    }

    /// <summary>A branch of industry, by its code.</summary>
    public class Branch
    {
        public Branch(int code, string name)
        {
            Code = code;
            Name = name;
        }

        public int Code { get; private set; }
        public string Name { get; private set; }
    }
}
