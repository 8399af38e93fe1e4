/*
 * Public front end for ImportBuilderImpl, which is created from the request context. Passport and
 * GetResourceContent are stored on the inner object, and Import and GetCollisionLog call through
 * to it. The constructor subscribes to the inner addressee events, and this class raises its own
 * events again, so handlers added to it later still receive them.
 */
using System;
using Briraria.Delo.Common;
using Briraria.Delo96.Api.Entities;
using Briraria.Delo.XSD;
using Addressee = Briraria.Delo.XSD.Addressee;

namespace Briraria.Delo.Sev.Service
{
  public class ImportBuilder
  {
    private ImportBuilderImpl _impl;

    public Briraria.Delo.XSD.IExportInfo Passport { get => _impl.Passport; set => _impl.Passport = value; }
    public Func<string, object> GetResourceContent { get => _impl.GetResourceContent; set => _impl.GetResourceContent = value; }
    public RequestContextBase Context => _impl.Context;

    public string GetCollisionLog()
    {
      return _impl.GetCollisionLog();
    }

    public event DocAddresseeImportHandler OnDocAddresseeImporting;

    public event PrjAddresseeImportHandler OnPrjAddresseeImporting;

    public ImportBuilder(RequestContextBase context)
    {
      _impl = new ImportBuilderImpl(context);
      _impl.OnDocAddresseeImporting += OnDocAddresseeImportingFire;
      _impl.OnPrjAddresseeImporting += OnPrjAddresseeImportingFire;
    }

    public void Import()
    {
      _impl.Import();
    }

    private void OnDocAddresseeImportingFire(REF_SEND_Entity send, Addressee addressee)
    {
      // The null-conditional Invoke means the event is skipped when it has no subscribers.
      OnDocAddresseeImporting?.Invoke(send, addressee);
    }

    private void OnPrjAddresseeImportingFire(PRJ_REF_SEND_Entity send, Addressee addressee)
    {
      OnPrjAddresseeImporting?.Invoke(send, addressee);
    }
  }
}
