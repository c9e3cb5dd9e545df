using System;

namespace Solvelin.Ace {
	///<summary>
	///  Hiermit werden <see cref="T:System.Exception">Exceptions</see> beschrieben, die eine 
	///  Asynchrone Methode ausloest. Mit der Eigenschaft <see cref="P:System.Exception.InnerException">InnerException </see>
	///  laesst sich die Ursprüngliche Exception vom Typ <see cref="System.Exception">Exception</see> auslesen, 
	///  welche die Asynchrone Methode
	///   geworfen hat
	///</summary>
	public class AsyncInvocationException:Exception {
		///<summary>
		///  Initialisiert eine neue Instanz der AsyncInvocationException-Klasse
		///</summary>
		///<param name="message">
		///  Die Nachricht
		///</param>
		///<param name="innerException">
		///  Die Exception, die von der asynchronen Methode geworfen wurde
		///</param>
		public AsyncInvocationException(string message, Exception innerException) : base(message, innerException) {
		}
	}
}
