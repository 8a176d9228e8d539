using SytaNor.Core.Api;
using SytaNor.Core.Sincronizacion;
using SytaNor.Core.Ventas;

namespace SytaNor.Core.Clientes;

// Persistencia local de los clientes.
public interface IAlmacenClientes
{
    // Cliente existente con el mismo RNC.
    ClienteLocal? ClientePorRnc(string rnc);
    ClienteLocal GuardarClienteRemoto(ClienteRemoto c);
    /// <summary>
    /// Both creators return the stored ClienteLocal. Here the caller supplies the uuid.
    /// </summary>
    ClienteLocal CrearClienteLocal(string uuid, SolicitudCliente s, long userId);
    IReadOnlyList<ClienteSubida> ClientesPorSubir();
}
