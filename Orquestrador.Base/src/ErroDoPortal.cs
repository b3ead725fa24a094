/*
 * Exception for portal failures that can carry an optional numeric Codigo with its message; only
 * the two-argument constructor that takes codigo sets it.
 */
using System;

namespace Orquestrador.Base
{
    public sealed class ErroDoPortal : Exception
    {
        public ErroDoPortal()
        {
        }

        public ErroDoPortal(string mensagem)
            : base(mensagem)
        {
        }

        public ErroDoPortal(string mensagem, Exception interna)
            : base(mensagem, interna)
        {
        }

        public ErroDoPortal(int? codigo, string mensagem)
            : base(mensagem)
        {
            this.Codigo = codigo;
        }

        public int? Codigo { get; }
    }
}
