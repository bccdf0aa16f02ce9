[assembly: JalnoTroAssembly("1.0.0.0")]
