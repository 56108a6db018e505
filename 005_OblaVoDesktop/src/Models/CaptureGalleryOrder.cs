/*
 * Moves one gallery item a single place in a copy of the list and renumbers PrintOrder from 1.
 */
namespace OblaVo.Desktop.Models;

public static class CaptureGalleryOrder
{
    public static IReadOnlyList<CaptureGalleryItem> Move(
        IReadOnlyList<CaptureGalleryItem> itens,
        CaptureGalleryItem item,
        int direcao)
    {
        ArgumentNullException.ThrowIfNull(itens);
        ArgumentNullException.ThrowIfNull(item);

        var ordenados = itens.ToList();
        var origem = ordenados.IndexOf(item);
        if (origem < 0)
            return ordenados;

        // Any negative direction moves the item up one place, and zero or positive moves it down.
        // At either end the copy comes back unchanged and is not renumbered.
        var destino = origem + (direcao < 0 ? -1 : 1);
        if (destino < 0 || destino >= ordenados.Count)
            return ordenados;

        (ordenados[origem], ordenados[destino]) = (ordenados[destino], ordenados[origem]);
        // The items are the caller's objects, so the caller's items change too.
        for (var indice = 0; indice < ordenados.Count; indice++)
            ordenados[indice].PrintOrder = indice + 1;

        return ordenados;
    }
}
