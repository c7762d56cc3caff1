// The browser half of the three pages. Their markup binds no events: each page calls the setup
// functions below by name from OnAfterRenderAsync, and they wire the inputs and buttons to the
// page's [JSInvokable] methods.
//
// Every handler hangs on the document and is kept under its selector, so a control rendered
// later (a new list entry, the edit modal) is wired too, and a setup that runs again replaces the
// handler: one per control, calling the page now shown.
(function () {
    const handlers = { click: {}, change: {} };

    for (const kind of Object.keys(handlers)) {
        document.addEventListener(kind, event => {
            for (const [selector, handler] of Object.entries(handlers[kind])) {
                const element = event.target.closest && event.target.closest(selector);
                if (element) handler(element);
            }
        });
    }

    const on = (kind, selector, handler) => { handlers[kind][selector] = handler; };
    const valueOf = id => document.getElementById(id).value;
    // An empty or unreadable field is sent as 0; the pages treat that as "nothing entered".
    const numberOf = id => parseFloat(valueOf(id)) || 0;

    // Dashboard
    window.setupDashboardDateInputs = ref => {
        on('change', '#startDateInput', input => ref.invokeMethodAsync('OnStartDateChanged', input.value));
        on('change', '#endDateInput', input => ref.invokeMethodAsync('OnEndDateChanged', input.value));
    };

    window.setupCheckBalanceButton = ref => {
        on('click', '#checkBalanceBtn', () => {
            const balance = numberOf('enteredBalanceInput');
            document.getElementById('balanceDisplay').textContent = balance.toFixed(2);
            ref.invokeMethodAsync('CheckBalanceWithValue', balance);
        });
    };

    // Transactions
    window.setupAddTransactionButton = ref => {
        on('click', '#addTransactionBtn', () =>
            ref.invokeMethodAsync('OnAddTransactionClicked', valueOf('transactionType'), numberOf('transactionAmount')));
    };

    window.setupTransactionButtons = ref => {
        on('click', '.edit-transaction-btn', button =>
            ref.invokeMethodAsync('EditTransaction', Number(button.dataset.id), button.dataset.type));
        on('click', '.delete-transaction-btn', button =>
            ref.invokeMethodAsync('DeleteTransaction', Number(button.dataset.id)));
    };

    // Runs on every render while the modal is open, with the type and date the page holds.
    window.setupTransactionEditModal = (ref, type, date) => {
        document.getElementById('editTransactionTypeSelect').value = type;
        document.getElementById('editTransactionDateInput').value = date;
        on('click', '#transactionModalSave', () =>
            ref.invokeMethodAsync('SaveTransactionEditFromModal', valueOf('editTransactionTypeSelect'), valueOf('editTransactionDateInput')));
        on('click', '#transactionModalCancel', () => ref.invokeMethodAsync('CloseTransactionEditModal'));
        on('click', '#transactionModalClose', () => ref.invokeMethodAsync('CloseTransactionEditModal'));
    };

    // Types
    window.setupAddTypeButton = ref => {
        on('click', '#addTypeBtn', () =>
            ref.invokeMethodAsync('OnAddTypeClicked', valueOf('typeName'), numberOf('typePercent')));
    };

    window.setupTypeButtons = ref => {
        on('click', '.edit-type-btn', button =>
            ref.invokeMethodAsync('EditType', Number(button.dataset.id), button.dataset.name));
        on('click', '.delete-type-btn', button =>
            ref.invokeMethodAsync('DeleteType', Number(button.dataset.id)));
    };

    // The name input is filled by the page's own markup; only the date comes from here.
    window.setupTypeEditModal = (ref, date) => {
        document.getElementById('editTypeDateInput').value = date;
        on('click', '#typeModalSave', () =>
            ref.invokeMethodAsync('SaveTypeEditFromModal', valueOf('editTypeNameInput'), valueOf('editTypeDateInput')));
        on('click', '#typeModalCancel', () => ref.invokeMethodAsync('CloseTypeEditModal'));
        on('click', '#typeModalClose', () => ref.invokeMethodAsync('CloseTypeEditModal'));
    };
})();
